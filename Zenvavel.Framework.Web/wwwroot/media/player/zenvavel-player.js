/*
 * The in-product video player: every [data-zenvavel-player] element holds the JSON config the player factory
 * writes (source and format, poster, title, text tracks, options from the player settings). This builds a
 * native <video> in it, plays HLS through hls.js where the browser has no native HLS, and applies the options:
 * autoplay/muted/loop/preload, aspect ratio, accent and corner radius, title overlay, brand, watermark,
 * download/picture-in-picture/context-menu switches, start time and remembered position.
 */
(function () {
    'use strict';

    function el(tag, className, text) {
        var node = document.createElement(tag);
        if (className) node.className = className;
        if (text) node.textContent = text;
        return node;
    }

    function ratio(value) {
        var parts = String(value || '').split(/[:x\/]/);
        return parts.length === 2 && +parts[0] > 0 && +parts[1] > 0 ? parts[0] + ' / ' + parts[1] : null;
    }

    function attachSource(video, source, format) {
        if (!source || !source.url) return;
        if (format === 'hls' && !video.canPlayType('application/vnd.apple.mpegurl') && window.Hls && window.Hls.isSupported()) {
            var hls = new window.Hls();
            hls.loadSource(source.url);
            hls.attachMedia(video);
            return;
        }
        if (source.type) {
            var element = el('source');
            element.src = source.url;
            element.type = source.type;
            video.appendChild(element);
        } else {
            video.src = source.url;
        }
    }

    function addTracks(video, tracks) {
        (Array.isArray(tracks) ? tracks : []).forEach(function (track) {
            var src = track.src || track.url;
            if (!src) return;
            var node = el('track');
            node.kind = track.kind || 'subtitles';
            node.src = src;
            if (track.srclang || track.lang) node.srclang = track.srclang || track.lang;
            if (track.label) node.label = track.label;
            if (track.default) node.default = true;
            video.appendChild(node);
        });
    }

    function remember(video, config, options) {
        if (!options.remember || config.kind === 'live') return;
        var key = 'zenvavel-player:' + config.videoId;
        var saved = 0;
        try { saved = parseFloat(localStorage.getItem(key)) || 0; } catch (e) { saved = 0; }
        video.addEventListener('loadedmetadata', function () {
            if (!options.startAt && saved > (options.resumeThreshold || 0) && saved < video.duration - 5) video.currentTime = saved;
        });
        video.addEventListener('timeupdate', function () {
            try { localStorage.setItem(key, String(Math.floor(video.currentTime))); } catch (e) { /* storage off */ }
        });
        video.addEventListener('ended', function () {
            try { localStorage.removeItem(key); } catch (e) { /* storage off */ }
        });
    }

    function boot(host) {
        var config;
        try { config = JSON.parse(host.getAttribute('data-zenvavel-player')); } catch (e) { return; }
        if (!config) return;
        var options = config.options || {};
        var chrome = options.chrome || {};

        host.classList.add('zenvavel-player', 'zenvavel-player-' + (options.theme || 'auto'));
        host.setAttribute('dir', config.direction || 'ltr');
        if (options.accent) host.style.setProperty('--zenvavel-player-accent', options.accent);
        host.style.setProperty('--zenvavel-player-radius', (options.radius || 0) + 'px');
        var aspect = ratio(options.aspectRatio);
        if (aspect) host.style.aspectRatio = aspect;

        var video = el('video', 'zenvavel-player-video');
        video.controls = chrome.controls !== false;
        video.playsInline = true;
        video.preload = options.preload || 'metadata';
        video.autoplay = !!options.autoplay;
        // Browsers refuse autoplay with sound, so an autoplaying video starts muted.
        video.muted = !!options.muted || !!options.autoplay;
        video.loop = !!options.loop;
        if (config.poster) video.poster = config.poster;
        if (config.title) video.setAttribute('aria-label', config.title);
        if (!options.download) video.setAttribute('controlslist', 'nodownload');
        if (!options.pip) video.disablePictureInPicture = true;
        if (options.contextMenu && options.contextMenu !== 'native') {
            video.addEventListener('contextmenu', function (event) { event.preventDefault(); });
        }
        if (options.startAt) {
            video.addEventListener('loadedmetadata', function () { video.currentTime = options.startAt; }, { once: true });
        }
        if (options.rates && options.rates.length) video.playbackRate = options.rates.indexOf(1) >= 0 ? 1 : options.rates[0];

        host.textContent = '';
        host.appendChild(video);
        attachSource(video, config.source || (Array.isArray(config.sources) ? config.sources[0] : null), config.format);
        addTracks(video, config.textTracks);
        remember(video, config, options);

        if (options.titleOverlay && config.title) {
            var title = el('div', 'zenvavel-player-title', config.title);
            host.appendChild(title);
            video.addEventListener('play', function () { host.classList.add('is-played'); });
        }
        if (options.brand && options.brand.show && (options.brand.name || options.brand.logoUrl)) {
            var brand = el(options.brand.url ? 'a' : 'span', 'zenvavel-player-brand is-' + (options.brand.position || 'top-right'));
            if (options.brand.url) { brand.href = options.brand.url; brand.target = '_blank'; brand.rel = 'noopener'; }
            if (options.brand.logoUrl) {
                var logo = el('img');
                logo.src = options.brand.logoUrl;
                logo.alt = options.brand.name || '';
                brand.appendChild(logo);
            } else {
                brand.textContent = options.brand.name;
            }
            host.appendChild(brand);
        }
        var mark = options.watermark;
        if (mark && (mark.text || mark.imageUrl)) {
            var watermark = el('div', 'zenvavel-player-watermark is-' + (mark.position || 'random'));
            if (mark.imageUrl) {
                var image = el('img');
                image.src = mark.imageUrl;
                image.alt = '';
                image.style.width = (mark.scalePercent || 15) + '%';
                watermark.appendChild(image);
            } else {
                watermark.textContent = mark.text;
            }
            watermark.style.opacity = mark.opacity || .5;
            if (mark.color) watermark.style.color = mark.color;
            if (mark.fontSize) watermark.style.fontSize = mark.fontSize + 'px';
            if (mark.rotation) watermark.style.transform = 'rotate(' + mark.rotation + 'deg)';
            host.appendChild(watermark);
            if (mark.moveIntervalSeconds > 0) {
                var move = function () {
                    watermark.style.top = (10 + Math.random() * 70) + '%';
                    watermark.style.left = (5 + Math.random() * 70) + '%';
                };
                move();
                setInterval(move, mark.moveIntervalSeconds * 1000);
            }
        }
    }

    function start() {
        document.querySelectorAll('[data-zenvavel-player]').forEach(boot);
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start); else start();
})();
