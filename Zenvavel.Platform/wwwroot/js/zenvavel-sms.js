// The SMS history details page (Sms/Views/SmsHistory/Details): its cancel and resend buttons
// ([data-sms-cancel], [data-sms-resend]) post for the message of #sms-detail[data-message-id] to the page's own
// address plus /cancel or /resend, with the page's antiforgery token, and show the answer's message; on success
// the page reloads, or opens the answer's data.redirectUrl (the resent message). It posts through the admin layout's
// window.zenvavelAdmin (zenvavel-admin.js).
(() => {
    const root = document.getElementById('sms-detail');
    if (!root) return;
    const token = document.querySelector('input[name="__RequestVerificationToken"]')?.value;
    const base = `/admin/sms/history/${encodeURIComponent(root.dataset.messageId)}`;

    const post = async (button, action, question) => {
        if (!window.confirm(question)) return;
        button.disabled = true;
        try {
            const result = await window.zenvavelAdmin.post(`${base}/${action}`, token);
            if (result.ok) return window.zenvavelAdmin.land(result);
            window.alert(result.message || 'انجام نشد.');
        } finally {
            button.disabled = false;
        }
    };

    root.querySelector('[data-sms-cancel]')?.addEventListener('click', (event) => post(event.currentTarget, 'cancel', 'ارسال این پیامک لغو شود؟'));
    root.querySelector('[data-sms-resend]')?.addEventListener('click', (event) => post(event.currentTarget, 'resend', 'این پیامک دوباره ارسال شود؟'));
})();
