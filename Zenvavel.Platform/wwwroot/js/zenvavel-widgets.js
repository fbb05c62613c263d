// Public behaviour of the catalog widgets, read from the markup and data attributes their views emit
// (Views/Widgets/*/Default.cshtml). Loaded once per page as a deferred module, after the markup exists.

const flag = (value) => value === 'true';
const number = (value, fallback) => Number.isFinite(Number.parseFloat(value)) ? Number.parseFloat(value) : fallback;
const persianDigits = (text) => String(text).replace(/\d/g, (digit) => '۰۱۲۳۴۵۶۷۸۹'[digit]);
const isRtl = (element) => getComputedStyle(element).direction === 'rtl';

// Carousels (carousel, post-carousel, testimonials in carousel layout): the slides move in a track, so many
// columns show at once; arrows, dots, autoplay and pause on hover as the attributes ask.
function carousel(root, options) {
    const slides = [...root.children].filter((child) => child.matches('.zv-slide, .zv-testimonial'));
    if (slides.length === 0) return;
    const track = document.createElement('div');
    track.className = 'zv-carousel-track';
    slides.forEach((slide) => track.appendChild(slide));
    root.prepend(track);
    root.classList.add('zv-ready');
    root.style.setProperty('--zv-gap', `${options.gap}px`);
    let index = 0;
    let columns = 1;
    const pages = () => Math.max(1, slides.length - columns + 1);
    const dots = [];
    const go = (next) => {
        index = (next + pages()) % pages();
        const gap = Number.parseFloat(getComputedStyle(track).columnGap) || 0;
        const offset = index * (slides[0].getBoundingClientRect().width + gap);
        track.style.transform = `translateX(${isRtl(root) ? offset : -offset}px)`;
        dots.forEach((dot, position) => dot.setAttribute('aria-current', position === index ? 'true' : 'false'));
    };
    const layout = () => {
        const width = window.innerWidth;
        columns = Math.max(1, Math.round(width < 576 ? options.mobile : width < 992 ? options.tablet : options.columns));
        root.style.setProperty('--zv-columns', columns);
        dots.forEach((dot, position) => { dot.hidden = position >= pages(); });
        go(Math.min(index, pages() - 1));
    };
    if (options.arrows) {
        for (const [label, step] of [['قبلی', -1], ['بعدی', 1]]) {
            const button = document.createElement('button');
            button.type = 'button';
            button.className = `zv-carousel-arrow zv-carousel-${step < 0 ? 'prev' : 'next'}`;
            button.setAttribute('aria-label', label);
            button.addEventListener('click', () => go(index + step));
            root.appendChild(button);
        }
    }
    if (options.dots) {
        const list = document.createElement('div');
        list.className = 'zv-carousel-dots';
        slides.forEach((_, position) => {
            const dot = document.createElement('button');
            dot.type = 'button';
            dot.setAttribute('aria-label', persianDigits(position + 1));
            dot.addEventListener('click', () => go(position));
            dots.push(dot);
            list.appendChild(dot);
        });
        root.appendChild(list);
    }
    if (options.autoplay > 0) {
        let paused = false;
        if (options.pauseOnHover) {
            root.addEventListener('mouseenter', () => { paused = true; });
            root.addEventListener('mouseleave', () => { paused = false; });
        }
        setInterval(() => { if (!paused && !document.hidden) go(index + 1); }, options.autoplay);
    }
    window.addEventListener('resize', layout);
    layout();
}

document.querySelectorAll('.zv-carousel').forEach((root) => {
    const columns = number(root.dataset.columns, 1);
    carousel(root, {
        columns,
        tablet: number(root.dataset.tabletColumns, Math.min(columns, 2)),
        mobile: number(root.dataset.mobileColumns, 1),
        gap: number(root.dataset.gap, 16),
        arrows: root.dataset.arrows !== 'false',
        dots: flag(root.dataset.dots),
        autoplay: number(root.dataset.autoplay, 0),
        pauseOnHover: flag(root.dataset.pauseOnHover),
    });
});

document.querySelectorAll('.zv-testimonials.zv-layout-carousel').forEach((root) => {
    const columns = number((root.className.match(/zv-cols-(\d+)/) || [])[1], 1);
    carousel(root, { columns, tablet: Math.min(columns, 2), mobile: 1, gap: 16, arrows: true, dots: true,
        autoplay: flag(root.dataset.autoplay) ? 5000 : 0, pauseOnHover: true });
});

// Tabs: one panel shows at a time; arrow keys move between the tabs.
document.querySelectorAll('.zv-tabs').forEach((root) => {
    const tabs = [...root.querySelectorAll(':scope > [role=tablist] > [role=tab]')];
    const select = (tab) => tabs.forEach((other) => {
        const selected = other === tab;
        other.setAttribute('aria-selected', selected ? 'true' : 'false');
        other.tabIndex = selected ? 0 : -1;
        const panel = document.getElementById(other.getAttribute('aria-controls'));
        if (panel) panel.hidden = !selected;
    });
    tabs.forEach((tab, position) => {
        tab.addEventListener('click', () => select(tab));
        tab.addEventListener('keydown', (event) => {
            const forward = isRtl(root) ? 'ArrowLeft' : 'ArrowRight';
            const backward = isRtl(root) ? 'ArrowRight' : 'ArrowLeft';
            if (event.key !== forward && event.key !== backward) return;
            const next = tabs[(position + (event.key === forward ? 1 : -1) + tabs.length) % tabs.length];
            select(next);
            next.focus();
        });
    });
    const current = tabs.find((tab) => tab.getAttribute('aria-selected') === 'true') || tabs[0];
    if (current) select(current);
});

// Accordions: with data-close-others, opening one item closes the rest.
document.querySelectorAll('.zv-accordion[data-close-others="true"]').forEach((root) => {
    const items = [...root.querySelectorAll(':scope > details')];
    items.forEach((item) => item.addEventListener('toggle', () => {
        if (item.open) items.forEach((other) => { if (other !== item) other.open = false; });
    }));
});

// Dismissible alerts.
document.addEventListener('click', (event) => {
    const button = event.target.closest('[data-bs-dismiss="alert"]');
    if (button) button.closest('.alert')?.remove();
});

// Notice bars: a dismissed bar stays closed under its storage key.
document.querySelectorAll('.zv-notice-bar').forEach((bar) => {
    const key = bar.dataset.storageKey ? `zv-notice:${bar.dataset.storageKey}` : null;
    const storage = (() => { try { return window.localStorage; } catch { return null; } })();
    if (key && storage?.getItem(key) === 'dismissed') {
        bar.remove();
        return;
    }
    bar.querySelector('[data-dismiss-notice]')?.addEventListener('click', () => {
        if (key) storage?.setItem(key, 'dismissed');
        bar.remove();
    });
});

// Back to top: shown past the threshold (pixels scrolled), scrolls the page up.
document.querySelectorAll('.zv-back-to-top').forEach((link) => {
    const threshold = number(link.dataset.threshold, 500);
    const update = () => link.classList.toggle('zv-visible', window.scrollY > threshold);
    window.addEventListener('scroll', update, { passive: true });
    update();
    link.addEventListener('click', (event) => {
        event.preventDefault();
        window.scrollTo({ top: 0, behavior: 'smooth' });
    });
});

// Counters count from the start value to the end value once they come into view.
const counters = new IntersectionObserver((entries) => entries.forEach((entry) => {
    if (!entry.isIntersecting) return;
    counters.unobserve(entry.target);
    const root = entry.target;
    const output = root.querySelector('[data-counter]');
    const start = number(root.dataset.start, 0);
    const end = number(root.dataset.end, 0);
    const duration = Math.max(1, number(root.dataset.duration, 2000));
    const decimals = (String(root.dataset.end).split('.')[1] || '').length;
    const format = (value) => flag(root.dataset.persianDigits) ? persianDigits(value.toFixed(decimals)) : value.toFixed(decimals);
    const began = performance.now();
    const step = (now) => {
        const progress = Math.min(1, (now - began) / duration);
        output.textContent = format(start + (end - start) * progress);
        if (progress < 1) requestAnimationFrame(step);
    };
    requestAnimationFrame(step);
}));
document.querySelectorAll('.zv-counter').forEach((root) => { if (root.querySelector('[data-counter]')) counters.observe(root); });

// Menus: below the breakpoint the menu becomes a drawer or a stack, opened by its toggle button.
document.querySelectorAll('.zv-menu').forEach((menu) => {
    const behaviour = menu.dataset.mobile || 'drawer';
    const query = window.matchMedia(menu.dataset.breakpoint === 'mobile' ? '(max-width: 575.98px)' : '(max-width: 991.98px)');
    const toggle = menu.querySelector('.zv-menu-toggle');
    const update = () => {
        const small = behaviour !== 'none' && query.matches;
        menu.classList.toggle(`zv-mobile-${behaviour}`, small);
        menu.classList.toggle(`zv-drawer-${menu.dataset.drawerSide || 'start'}`, small && behaviour === 'drawer');
        if (!small) menu.classList.remove('zv-open');
        toggle?.setAttribute('aria-expanded', menu.classList.contains('zv-open') ? 'true' : 'false');
    };
    toggle?.addEventListener('click', () => {
        menu.classList.toggle('zv-open');
        update();
    });
    query.addEventListener('change', update);
    update();
});

// Table of contents: lists the headings of its scope at the levels asked, optionally collapsible and
// highlighting the heading in view.
document.querySelectorAll('.zv-toc').forEach((toc) => {
    const list = toc.querySelector('[data-toc-list]');
    const scope = document.querySelector(toc.dataset.scope || 'main') || document.body;
    const levels = { h2: 'h2', 'h2-h3': 'h2, h3', 'h2-h4': 'h2, h3, h4', h3: 'h3' }[toc.dataset.levels] || 'h2, h3';
    const headings = [...scope.querySelectorAll(levels)].filter((heading) => !toc.contains(heading) && heading.textContent.trim());
    const links = new Map();
    headings.forEach((heading, position) => {
        if (!heading.id) heading.id = `zv-toc-${position + 1}`;
        const item = document.createElement('li');
        item.className = `zv-toc-${heading.tagName.toLowerCase()}`;
        const link = document.createElement('a');
        link.href = `#${heading.id}`;
        link.textContent = heading.textContent.trim();
        item.appendChild(link);
        list.appendChild(item);
        links.set(heading, link);
    });
    if (headings.length === 0) toc.hidden = true;
    if (flag(toc.dataset.collapsible)) {
        const title = toc.querySelector('.zv-toc-title');
        title?.setAttribute('role', 'button');
        title?.setAttribute('tabindex', '0');
        const flip = () => { list.hidden = !list.hidden; };
        title?.addEventListener('click', flip);
        title?.addEventListener('keydown', (event) => { if (event.key === 'Enter' || event.key === ' ') { event.preventDefault(); flip(); } });
    }
    if (flag(toc.dataset.highlight) && headings.length > 0) {
        const seen = new IntersectionObserver((entries) => entries.forEach((entry) => {
            if (!entry.isIntersecting) return;
            links.forEach((link) => link.removeAttribute('aria-current'));
            links.get(entry.target)?.setAttribute('aria-current', 'true');
        }), { rootMargin: '0px 0px -70% 0px' });
        headings.forEach((heading) => seen.observe(heading));
    }
});

// Forms: files go up to the upload endpoint as they are chosen and the form posts their ids; a city list
// follows the province chosen in its parent field.
document.querySelectorAll('.zv-form form[data-upload-url]').forEach((form) => {
    const formId = form.querySelector('input[name="FormId"]')?.value;
    const token = form.querySelector('input[name="__RequestVerificationToken"]')?.value;
    form.querySelectorAll('input[type=file][data-field]').forEach((input) => {
        const field = input.dataset.field;
        const note = document.createElement('small');
        note.className = 'zv-upload-status';
        input.after(note);
        input.addEventListener('change', async () => {
            form.querySelectorAll(`input[type=hidden][name="${CSS.escape(field)}"]`).forEach((hidden, position) => {
                if (position === 0) hidden.value = ''; else hidden.remove();
            });
            const max = number(input.dataset.maxBytes, 0);
            const ids = [];
            for (const file of input.files) {
                if (max > 0 && file.size > max) {
                    note.textContent = `«${file.name}» بزرگ‌تر از اندازهٔ مجاز است.`;
                    return;
                }
                const body = new FormData();
                body.append('formId', formId);
                body.append('field', field);
                body.append('file', file);
                note.textContent = `در حال بارگذاری «${file.name}»…`;
                const response = await fetch(form.dataset.uploadUrl, {
                    method: 'POST', body, credentials: 'same-origin',
                    headers: token ? { RequestVerificationToken: token } : {},
                });
                const result = await response.json().catch(() => ({ ok: false, message: 'بارگذاری ناموفق بود.' }));
                if (!result.ok) {
                    note.textContent = result.message || 'بارگذاری ناموفق بود.';
                    return;
                }
                ids.push(result.file.id);
            }
            const first = form.querySelector(`input[type=hidden][name="${CSS.escape(field)}"]`);
            ids.forEach((id, position) => {
                const hidden = position === 0 ? first : Object.assign(document.createElement('input'), { type: 'hidden', name: field });
                hidden.value = id;
                if (position > 0) first.after(hidden);
            });
            note.textContent = ids.length > 0 ? 'بارگذاری شد.' : '';
        });
    });
    form.querySelectorAll('select[data-region="city"]').forEach((city) => {
        const parentName = city.closest('[data-parent-field]')?.dataset.parentField;
        const province = parentName ? form.querySelector(`[name="${CSS.escape(parentName)}"]`) : null;
        if (!province) return;
        const placeholder = city.options[0]?.textContent || '';
        const fill = async () => {
            const chosen = city.value;
            const response = await fetch(`/forms/regions/cities?province=${encodeURIComponent(province.value)}`, { credentials: 'same-origin' });
            const { cities = [] } = response.ok ? await response.json() : {};
            city.replaceChildren(new Option(placeholder, ''), ...cities.map((name) => new Option(name, name, false, name === chosen)));
        };
        province.addEventListener('change', fill);
        if (province.value) fill();
    });
});
