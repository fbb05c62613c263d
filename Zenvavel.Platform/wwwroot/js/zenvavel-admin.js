// The admin layout's script (Views/Shared/_AdminLayout): a form marked [data-ajax], whose action answers only the
// AJAX envelope { success, message, data, errors }, posts by fetch to its action (or the pressed button's
// formaction) with X-Requested-With and the form's antiforgery token. On success it opens data.redirectUrl, else
// reloads the page, and shows the message above the page it lands on; with data-ajax="stay" (where a reload would
// only drop what was typed) it shows it beside the form. On failure it shows the message and the field errors
// beside the form. The page scripts of admin pages (zenvavel-sms.js, zenvavel-sms-campaign.js) post through the same
// window.zenvavelAdmin.post and land through window.zenvavelAdmin.land.
(() => {
    const key = 'zenvavel-admin-message';
    // Posts to an action that answers the AJAX envelope; resolves to the envelope ({} when the answer is not JSON),
    // with ok telling whether it succeeded.
    const post = async (url, token, body) => {
        const response = await fetch(url, {
            method: 'POST',
            body,
            credentials: 'same-origin',
            headers: { 'X-Requested-With': 'XMLHttpRequest', ...(token ? { RequestVerificationToken: token } : {}) },
        });
        const result = await response.json().catch(() => ({}));
        return { ...result, ok: response.ok && result.success !== false };
    };
    const land = (result) => {
        if (result.data?.redirectUrl) window.location.assign(result.data.redirectUrl);
        else window.location.reload();
    };
    window.zenvavelAdmin = { post, land };

    const note = (role, text) => {
        const element = document.createElement('p');
        element.setAttribute('role', role);
        element.textContent = text;
        return element;
    };
    const kept = sessionStorage.getItem(key);
    if (kept) {
        sessionStorage.removeItem(key);
        document.querySelector('main')?.prepend(note('status', kept));
    }

    document.addEventListener('submit', async (event) => {
        const form = event.target;
        if (!(form instanceof HTMLFormElement) || !form.hasAttribute('data-ajax')) return;
        event.preventDefault();
        const button = event.submitter;
        const token = form.querySelector('input[name="__RequestVerificationToken"]')?.value;
        form.zvNotes?.forEach((element) => element.remove());
        form.zvNotes = [];
        const show = (role, text, target) => {
            if (!text) return;
            const element = note(role, text);
            form.zvNotes.push(element);
            if (target) target.append(element); else form.before(element);
        };
        // Read before the button is disabled, so a pressed button's name and value are posted as a plain post would.
        const body = new FormData(form, button);
        if (button) button.disabled = true;
        try {
            const result = await post(button?.getAttribute('formaction') || form.action, token, body);
            if (result.ok) {
                if (form.dataset.ajax === 'stay' && !result.data?.redirectUrl) return show('status', result.message);
                if (result.message) sessionStorage.setItem(key, result.message);
                return land(result);
            }
            show('alert', result.message || 'انجام نشد.');
            for (const [name, messages] of Object.entries(result.errors ?? {})) {
                const target = name && form.querySelector(`[data-valmsg-for="${CSS.escape(name)}" i]`);
                messages.forEach((message) => show('alert', message, target));
            }
        } finally {
            if (button) button.disabled = false;
        }
    });
})();
