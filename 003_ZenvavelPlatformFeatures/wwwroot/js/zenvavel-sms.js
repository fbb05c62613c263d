// The SMS history details page (Sms/Views/SmsHistory/Details): its cancel and resend buttons
// ([data-sms-cancel], [data-sms-resend]) post for the message of #sms-detail[data-message-id] to the page's own
// address plus /cancel or /resend, with the page's antiforgery token, and show the answer's message; on success
// the page reloads, or opens the answer's data.redirectUrl (the resent message).
(() => {
    const root = document.getElementById('sms-detail');
    if (!root) return;
    const token = document.querySelector('input[name="__RequestVerificationToken"]')?.value;
    const base = `/admin/sms/history/${encodeURIComponent(root.dataset.messageId)}`;

    const post = async (button, action, question) => {
        if (!window.confirm(question)) return;
        button.disabled = true;
        try {
            const response = await fetch(`${base}/${action}`, {
                method: 'POST',
                credentials: 'same-origin',
                headers: { 'X-Requested-With': 'XMLHttpRequest', ...(token ? { RequestVerificationToken: token } : {}) },
            });
            const result = await response.json().catch(() => ({}));
            if (response.ok && result.success !== false) {
                if (result.data?.redirectUrl) window.location.assign(result.data.redirectUrl);
                else window.location.reload();
                return;
            }
            window.alert(result.message || 'انجام نشد.');
        } finally {
            button.disabled = false;
        }
    };

    root.querySelector('[data-sms-cancel]')?.addEventListener('click', (event) => post(event.currentTarget, 'cancel', 'ارسال این پیامک لغو شود؟'));
    root.querySelector('[data-sms-resend]')?.addEventListener('click', (event) => post(event.currentTarget, 'resend', 'این پیامک دوباره ارسال شود؟'));
})();
