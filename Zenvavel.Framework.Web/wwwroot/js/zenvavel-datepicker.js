/*
 * The Shamsi calendar of <zenvavel-date> (persian calendar). The bound text input itself posts the value
 * (YYYY/MM/DD, or YYYY/MM/DD HH:mm with time), which the server reads as a Jalali date; this script only
 * opens a month grid beside it to pick a day (and the time), keeps min/max, and wires the clear button.
 * Needs persian-date (window.persianDate) for the calendar arithmetic.
 */
(function () {
    'use strict';

    var PersianDate = window.persianDate;
    var persian = '۰۱۲۳۴۵۶۷۸۹';
    var weekdays = ['ش', 'ی', 'د', 'س', 'چ', 'پ', 'ج'];
    var open = null;

    function toPersian(text) {
        return String(text).replace(/[0-9]/g, function (d) { return persian.charAt(+d); });
    }

    function toAscii(text) {
        return String(text || '').replace(/[۰-۹]/g, function (d) { return String(persian.indexOf(d)); })
            .replace(/[٠-٩]/g, function (d) { return String(d.charCodeAt(0) - 0x0660); });
    }

    function pad(n) {
        return (n < 10 ? '0' : '') + n;
    }

    /* The Jalali [year, month, day, hour, minute] the input holds, or null. */
    function parse(text) {
        var match = /^(\d{4})[\/-](\d{1,2})[\/-](\d{1,2})(?:[ T](\d{1,2}):(\d{2}))?/.exec(toAscii(text).trim());
        if (!match || +match[1] > 1700) return null;
        return [+match[1], +match[2], +match[3], +(match[4] || 0), +(match[5] || 0)];
    }

    function isoDay(year, month, day) {
        var date = new PersianDate([year, month, day]).toDate();
        return date.getFullYear() + '-' + pad(date.getMonth() + 1) + '-' + pad(date.getDate());
    }

    function close() {
        if (open) {
            open.panel.remove();
            open = null;
        }
    }

    function show(input) {
        if (open && open.input === input) return;
        close();
        var withTime = input.getAttribute('data-zenvavel-date-time') === 'true';
        var min = input.getAttribute('data-zenvavel-date-min');
        var max = input.getAttribute('data-zenvavel-date-max');
        var current = parse(input.value);
        var today = new PersianDate();
        var view = current ? [current[0], current[1]] : [today.year(), today.month()];
        var time = current ? [current[3], current[4]] : [0, 0];

        var panel = document.createElement('div');
        panel.className = 'zenvavel-datepicker';
        panel.setAttribute('dir', 'rtl');
        input.closest('.zenvavel-date-wrap').appendChild(panel);
        open = { input: input, panel: panel };

        function pick(year, month, day) {
            var text = year + '/' + pad(month) + '/' + pad(day);
            if (withTime) text += ' ' + pad(time[0]) + ':' + pad(time[1]);
            input.value = toPersian(text);
            input.dispatchEvent(new Event('change', { bubbles: true }));
            close();
            input.focus();
        }

        function render() {
            var first = new PersianDate([view[0], view[1], 1]);
            var html = '<div class="zenvavel-datepicker-head">'
                + '<button type="button" data-step="-1" aria-label="ماه قبل">›</button>'
                + '<span>' + first.format('MMMM') + ' ' + toPersian(view[0]) + '</span>'
                + '<button type="button" data-step="1" aria-label="ماه بعد">‹</button></div>'
                + '<div class="zenvavel-datepicker-grid">';
            weekdays.forEach(function (name) { html += '<span class="zenvavel-datepicker-weekday">' + name + '</span>'; });
            for (var blank = 1; blank < first.day(); blank++) html += '<span></span>';
            for (var day = 1; day <= first.daysInMonth(); day++) {
                var iso = isoDay(view[0], view[1], day);
                var disabled = (min && iso < min) || (max && iso > max);
                var classes = 'zenvavel-datepicker-day';
                if (current && current[0] === view[0] && current[1] === view[1] && current[2] === day) classes += ' is-selected';
                if (today.year() === view[0] && today.month() === view[1] && today.date() === day) classes += ' is-today';
                html += '<button type="button" class="' + classes + '" data-day="' + day + '"' + (disabled ? ' disabled' : '') + '>' + toPersian(day) + '</button>';
            }
            html += '</div>';
            if (withTime) {
                html += '<div class="zenvavel-datepicker-time" dir="ltr">'
                    + '<input type="number" min="0" max="23" data-part="0" value="' + time[0] + '" aria-label="ساعت">'
                    + ':<input type="number" min="0" max="59" data-part="1" value="' + time[1] + '" aria-label="دقیقه"></div>';
            }
            html += '<div class="zenvavel-datepicker-foot"><button type="button" data-today>امروز</button></div>';
            panel.innerHTML = html;
        }

        panel.addEventListener('mousedown', function (event) {
            if (event.target.tagName !== 'INPUT') event.preventDefault();
        });
        panel.addEventListener('click', function (event) {
            var button = event.target.closest('button');
            if (!button || button.disabled) return;
            if (button.hasAttribute('data-step')) {
                var moved = new PersianDate([view[0], view[1], 1]).add('months', +button.getAttribute('data-step'));
                view = [moved.year(), moved.month()];
                render();
            } else if (button.hasAttribute('data-day')) {
                pick(view[0], view[1], +button.getAttribute('data-day'));
            } else if (button.hasAttribute('data-today')) {
                pick(today.year(), today.month(), today.date());
            }
        });
        panel.addEventListener('change', function (event) {
            var part = event.target.getAttribute('data-part');
            if (part === null) return;
            var value = Math.max(0, Math.min(part === '0' ? 23 : 59, parseInt(event.target.value, 10) || 0));
            time[+part] = value;
            var chosen = parse(input.value);
            if (chosen) {
                input.value = toPersian(chosen[0] + '/' + pad(chosen[1]) + '/' + pad(chosen[2]) + ' ' + pad(time[0]) + ':' + pad(time[1]));
            }
        });
        render();
    }

    function boot(input) {
        if (input.getAttribute('data-zenvavel-date-calendar') !== 'persian') return;
        input.addEventListener('focus', function () { show(input); });
        input.addEventListener('click', function () { show(input); });
        input.addEventListener('keydown', function (event) {
            if (event.key === 'Escape' || event.key === 'Tab') close();
        });
        var clear = input.closest('.zenvavel-date-wrap').querySelector('[data-zenvavel-date-clear]');
        if (clear) {
            clear.addEventListener('click', function () {
                input.value = '';
                input.dispatchEvent(new Event('change', { bubbles: true }));
                close();
            });
        }
    }

    function start() {
        if (!PersianDate) return;
        document.querySelectorAll('input[data-zenvavel-date]').forEach(boot);
        document.addEventListener('mousedown', function (event) {
            if (open && !open.panel.contains(event.target) && event.target !== open.input) close();
        });
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start); else start();
})();
