/*
 * Boots every [data-zenvavel-editor] block that <zenvavel-editor> renders: TinyMCE on its textarea with the
 * block's data-config (the editor profile), the textarea kept in step for the form post, and the visual/code
 * mode switch of the block's header, and its media button: it opens the media library as a picker
 * (zenvavel-media-picker.js) and inserts the chosen files, images as <img> and other files as links.
 */
(function () {
    'use strict';

    function boot(block) {
        var config = JSON.parse(block.getAttribute('data-config') || '{}');
        var textarea = document.getElementById(config.id);
        if (!textarea || !window.tinymce) {
            return;
        }

        var options = {
            target: textarea,
            base_url: config.baseUrl,
            suffix: '.min',
            plugins: config.plugins || '',
            menubar: config.menubar || false,
            toolbar: config.toolbar && config.toolbar.length ? config.toolbar : false,
            statusbar: config.statusBar !== false,
            height: config.minHeight || undefined,
            min_height: config.minHeight || undefined,
            max_height: config.maxHeight || undefined,
            content_css: config.contentCss || [],
            // Picked media and links keep their site-root URLs (/media/...), not ones relative to this admin page.
            relative_urls: false,
            directionality: document.documentElement.dir === 'ltr' ? 'ltr' : 'rtl',
            branding: false,
            promotion: false,
            setup: function (editor) {
                // Every edit is written back, so the textarea always holds what a post would send.
                editor.on('change input undo redo SetContent', function () { editor.save(); });
            }
        };
        var extra = config.extra || {};
        Object.keys(extra).forEach(function (key) { options[key] = extra[key]; });

        window.tinymce.init(options).then(function (editors) {
            var editor = editors[0];
            if (editor) {
                bindModes(block, editor);
                bindMedia(block, editor);
            }
        });
    }

    /* Code mode hides the editor and shows its textarea (the HTML source); visual mode loads it back. */
    function bindModes(block, editor) {
        var buttons = block.querySelectorAll('[data-pe-mode]');
        buttons.forEach(function (button) {
            button.addEventListener('click', function () {
                var code = button.getAttribute('data-pe-mode') === 'code';
                if (code === editor.isHidden()) {
                    return;
                }

                if (code) {
                    editor.hide();
                } else {
                    editor.show();
                }

                block.classList.toggle('is-code', code);
                buttons.forEach(function (other) {
                    var active = other === button;
                    other.classList.toggle('is-active', active);
                    other.setAttribute('aria-selected', active ? 'true' : 'false');
                });
            });
        });
    }

    /* In code mode the markup goes into the textarea at its cursor; in visual mode into the editor. */
    function bindMedia(block, editor) {
        var button = block.querySelector('[data-pe-add-media]');
        if (!button || !window.zenvavelMediaPicker) {
            return;
        }

        button.addEventListener('click', function () {
            window.zenvavelMediaPicker.open({ kind: 'all', multiple: true }, function (files) {
                var html = files.map(function (file) {
                    return file.mime.indexOf('image/') === 0
                        ? editor.dom.createHTML('img', { src: file.url, alt: file.name })
                        : editor.dom.createHTML('a', { href: file.url }, editor.dom.encode(file.name));
                }).join(' ');
                if (editor.isHidden()) {
                    var textarea = editor.getElement();
                    textarea.setRangeText(html, textarea.selectionStart, textarea.selectionEnd, 'end');
                } else {
                    editor.insertContent(html);
                    editor.save();
                }
            });
        });
    }

    function start() {
        document.querySelectorAll('[data-zenvavel-editor]').forEach(boot);
    }

    if (document.readyState === 'loading') {
        document.addEventListener('DOMContentLoaded', start);
    } else {
        start();
    }
})();
