/*
 * The media picker the editor's media button uses: window.zenvavelMediaPicker.open({ kind, multiple }, picked)
 * opens the media library as a picker (/admin/media?picker=true&kind=image|video|document|all&multiple=...) in a
 * popup and hands picked the files the user chooses there ([{ url, name, mime, hash }]), taking only the
 * library's "zenvavel:media-picked" message from this site's own origin.
 */
(function () {
    'use strict';

    var pending = null;

    window.addEventListener('message', function (event) {
        var data = event.data;
        if (!pending || event.origin !== window.location.origin || !data || data.type !== 'zenvavel:media-picked') {
            return;
        }

        var picked = pending;
        pending = null;
        picked(data.files || []);
    });

    window.zenvavelMediaPicker = {
        open: function (options, picked) {
            var query = new URLSearchParams({
                picker: 'true',
                kind: options.kind || 'all',
                multiple: options.multiple ? 'true' : 'false'
            });
            pending = picked;
            window.open('/admin/media?' + query.toString(), 'zenvavel-media-picker', 'width=960,height=640');
        }
    };
})();
