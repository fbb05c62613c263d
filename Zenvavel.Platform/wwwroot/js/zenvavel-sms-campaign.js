// The SMS campaign page (Sms/Views/SmsSend/Campaign): fills the counters ([data-stat]), the progress bar
// ([data-campaign-bar]) and the status badge ([data-campaign-status]) from the campaign's progress, polling while
// it runs (#sms-campaign[data-running]); the stop button ([data-campaign-cancel]) cancels what is still pending,
// posting through the admin layout's window.zenvavelAdmin (zenvavel-admin.js).
(() => {
    const root = document.getElementById('sms-campaign');
    if (!root) return;
    const token = document.querySelector('input[name="__RequestVerificationToken"]')?.value;
    const base = `/admin/sms/campaigns/${encodeURIComponent(root.dataset.campaignId)}`;
    const tones = { 0: 'info', 1: 'primary', 2: 'primary', 3: 'success', 4: 'secondary', 5: 'danger' };
    const digits = (value) => Number(value).toLocaleString('en-US').replace(/\d/g, (digit) => '۰۱۲۳۴۵۶۷۸۹'[digit]).replace(/,/g, '٬');
    const bar = root.querySelector('[data-campaign-bar]');
    const badge = root.querySelector('[data-campaign-status]');
    const stop = root.querySelector('[data-campaign-cancel]');
    let timer = null;

    const show = (progress) => {
        for (const name of ['total', 'pending', 'sent', 'delivered', 'failed']) {
            const cell = root.querySelector(`[data-stat="${name}"]`);
            if (cell && progress[name] !== undefined) cell.textContent = digits(progress[name]);
        }
        const percent = Math.max(0, Math.min(100, Math.round(progress.percent ?? 0)));
        if (bar) {
            bar.style.width = `${percent}%`;
            bar.textContent = `${digits(percent)}٪`;
            bar.setAttribute('aria-valuenow', String(percent));
            bar.classList.toggle('progress-bar-animated', progress.isRunning);
        }
        if (badge) {
            const tone = tones[progress.status] ?? 'secondary';
            badge.className = `badge bg-${tone}-subtle text-${tone}`;
            badge.textContent = progress.label;
        }
        stop?.classList.toggle('d-none', !progress.isRunning);
        root.dataset.running = progress.isRunning ? 'true' : 'false';
    };

    const refresh = async () => {
        const response = await fetch(`${base}/progress`, { credentials: 'same-origin', cache: 'no-store', headers: { 'X-Requested-With': 'XMLHttpRequest' } });
        const result = await response.json().catch(() => null);
        if (!response.ok || !result?.success) return;
        show(result.data);
        clearTimeout(timer);
        if (result.data.isRunning) timer = setTimeout(refresh, 3000);
    };

    stop?.addEventListener('click', async () => {
        if (!window.confirm('ارسال پیامک‌های باقی‌ماندهٔ این کمپین متوقف شود؟')) return;
        stop.disabled = true;
        const result = await window.zenvavelAdmin.post(`${base}/cancel`, token);
        stop.disabled = false;
        if (result.message) window.alert(result.message);
        refresh();
    });

    refresh();
})();
