/*
 * The one-time-code cells <zenvavel-otp> renders: one digit per cell, all posted under the field's one name
 * (the server joins them in order). Typing moves to the next cell, Backspace to the previous, a pasted or
 * autofilled code fills the cells in order, a full code submits the form when the block asks for it, and the
 * validity countdown ticks down to 00:00.
 */
(function () {
    'use strict';

    var persian = '۰۱۲۳۴۵۶۷۸۹';
    var arabic = '٠١٢٣٤٥٦٧٨٩';

    function digitsOf(text) {
        var result = '';
        for (var i = 0; i < (text || '').length; i++) {
            var c = text.charAt(i);
            var p = persian.indexOf(c);
            var a = arabic.indexOf(c);
            if (p >= 0) c = String(p);
            else if (a >= 0) c = String(a);
            if (c >= '0' && c <= '9') result += c;
        }
        return result;
    }

    function toPersian(text) {
        return text.replace(/[0-9]/g, function (d) { return persian.charAt(+d); });
    }

    function boot(block) {
        var cells = Array.prototype.slice.call(block.querySelectorAll('[data-zenvavel-otp-digit]'));
        if (cells.length === 0) return;
        var form = block.closest('form');
        var autoSubmit = block.getAttribute('data-zenvavel-otp-autosubmit') === 'true';
        var submitted = false;
        // The first cell takes a whole code, so the browser's one-time-code autofill can land in it.
        cells[0].maxLength = cells.length;

        function mark(cell) {
            cell.classList.toggle('is-filled', cell.value.length > 0);
        }

        function fill(from, digits) {
            var index = from;
            for (var i = 0; i < digits.length && index < cells.length; i++, index++) {
                cells[index].value = digits.charAt(i);
                mark(cells[index]);
            }
            cells[Math.min(index, cells.length - 1)].focus();
            complete();
        }

        function complete() {
            var full = cells.every(function (cell) { return cell.value.length === 1; });
            block.classList.toggle('is-complete', full);
            if (full && autoSubmit && form && !submitted) {
                submitted = true;
                if (form.requestSubmit) form.requestSubmit(); else form.submit();
            }
        }

        cells.forEach(function (cell, index) {
            cell.addEventListener('input', function () {
                var digits = digitsOf(cell.value);
                cell.value = '';
                if (digits.length === 0) {
                    mark(cell);
                    complete();
                    return;
                }
                fill(index, digits);
            });
            cell.addEventListener('paste', function (event) {
                var text = (event.clipboardData || window.clipboardData).getData('text');
                event.preventDefault();
                fill(index, digitsOf(text));
            });
            cell.addEventListener('keydown', function (event) {
                if (event.key === 'Backspace' && cell.value === '' && index > 0) {
                    cells[index - 1].value = '';
                    mark(cells[index - 1]);
                    cells[index - 1].focus();
                    event.preventDefault();
                } else if (event.key === 'ArrowLeft' && index > 0) {
                    cells[index - 1].focus();
                    event.preventDefault();
                } else if (event.key === 'ArrowRight' && index < cells.length - 1) {
                    cells[index + 1].focus();
                    event.preventDefault();
                }
            });
            cell.addEventListener('focus', function () { cell.select(); });
        });

        // A failed submit re-renders the page; a changed code may be sent again.
        if (form) form.addEventListener('submit', function () { submitted = true; });

        var countdown = block.querySelector('[data-zenvavel-otp-countdown]');
        if (countdown) {
            var seconds = parseInt(countdown.getAttribute('data-seconds'), 10) || 0;
            var show = function () {
                var text = String(Math.floor(seconds / 60)).padStart(2, '0') + ':' + String(seconds % 60).padStart(2, '0');
                countdown.textContent = toPersian(text);
                block.classList.toggle('is-expired', seconds <= 0);
            };
            show();
            var timer = setInterval(function () {
                seconds = Math.max(seconds - 1, 0);
                show();
                if (seconds === 0) clearInterval(timer);
            }, 1000);
        }

        var first = cells.find(function (cell) { return cell.value === ''; });
        if (first && document.activeElement === document.body) first.focus();
    }

    function start() {
        document.querySelectorAll('[data-zenvavel-otp]').forEach(boot);
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start); else start();
})();
