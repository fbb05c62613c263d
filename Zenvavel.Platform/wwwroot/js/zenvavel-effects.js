// Page-builder effects on public pages, from what the builder's node views emit (Views/PageBuilder/PageBuilderNode):
// a node with effects has the class pbx-effects and the attributes data-zv-entrance, -duration, -delay, -easing,
// -once, -threshold, -hover, -hover-strength, -parallax, -parallax-speed and -disable-mobile; an unset one is
// empty, a boolean one reads "True" or "False".
(() => {
    const yes = (value) => value?.toLowerCase() === 'true';
    const mobile = window.matchMedia('(max-width: 767.98px)');
    const reduced = window.matchMedia('(prefers-reduced-motion: reduce)').matches;
    const easings = { 'ease-out': 'ease-out', 'ease-in-out': 'ease-in-out', linear: 'linear', 'back-out': 'cubic-bezier(.34, 1.56, .64, 1)' };
    const parallax = [];

    const reveal = (element, once) => {
        const threshold = Math.min(1, Math.max(0, (Number.parseInt(element.dataset.zvThreshold, 10) || 15) / 100));
        const observer = new IntersectionObserver((entries) => entries.forEach((entry) => {
            if (entry.isIntersecting) {
                element.classList.remove('zv-effect-hidden');
                if (once) observer.unobserve(element);
            } else if (!once) {
                element.classList.add('zv-effect-hidden');
            }
        }), { threshold });
        observer.observe(element);
    };

    document.querySelectorAll('.pbx-effects').forEach((element) => {
        const data = element.dataset;
        if ((yes(data.zvDisableMobile) && mobile.matches) || reduced) {
            element.classList.add('zv-effects-off');
            return;
        }
        if (data.zvDuration) element.style.setProperty('--zv-duration', `${data.zvDuration}ms`);
        if (data.zvDelay) element.style.setProperty('--zv-delay', `${data.zvDelay}ms`);
        if (easings[data.zvEasing]) element.style.setProperty('--zv-easing', easings[data.zvEasing]);
        if (data.zvHoverStrength) element.style.setProperty('--zv-hover-strength', data.zvHoverStrength);
        if (data.zvEntrance) {
            element.classList.add('zv-effect-hidden');
            reveal(element, yes(data.zvOnce));
        }
        if (yes(data.zvParallax)) {
            parallax.push({ element, speed: Number.parseFloat(data.zvParallaxSpeed) || 0.5 });
        }
    });

    if (parallax.length > 0) {
        let queued = false;
        const move = () => {
            queued = false;
            const middle = window.innerHeight / 2;
            // The box already carries the last offset, so it is taken off before the next one is worked out.
            parallax.forEach((entry) => {
                const box = entry.element.getBoundingClientRect();
                entry.offset = Math.round((box.top - (entry.offset || 0) + box.height / 2 - middle) * entry.speed * -0.3);
                entry.element.style.translate = `0 ${entry.offset}px`;
            });
        };
        const queue = () => { if (!queued) { queued = true; requestAnimationFrame(move); } };
        window.addEventListener('scroll', queue, { passive: true });
        window.addEventListener('resize', queue);
        move();
    }
})();
