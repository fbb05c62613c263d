// The media library page's client of the elFinder connector (/admin/media/elfinder/connector): browses
// folders, uploads, makes folders, renames, removes and moves, and shows thumbnails. In picker mode
// (/admin/media?picker=true&kind=image&multiple=false) the chosen files are posted to the window that
// opened the page (or its parent frame) as { type: "zenvavel:media-picked", files: [{ url, name, mime, hash }] }.
(function () {
    "use strict";
    var root = document.getElementById("media-library");
    if (!root) { return; }
    var connector = root.dataset.connector;
    var picker = root.dataset.picker === "true";
    var kind = root.dataset.kind || "all";
    var multiple = root.dataset.multiple === "true";
    var canManage = root.dataset.canManage === "true";
    var canDelete = root.dataset.canDelete === "true";
    var tokenField = document.querySelector("input[name=__RequestVerificationToken]");
    var part = function (role) { return root.querySelector("[data-role=" + role + "]"); };
    var list = part("files"), message = part("message"), path = part("path"), paste = part("paste"), choose = part("choose");
    var cwd = null, options = {}, cut = [], selected = [];

    var ERRORS = {
        errPerm: "اجازهٔ این کار را ندارید.", errLocked: "این مورد قفل است.", errExists: "موردی با این نام هست:",
        errUploadMime: "این نوع فایل پذیرفته نمی‌شود:", errUploadFileSize: "حجم فایل بیش از حد است:",
        errInvName: "نام نامعتبر است.", errFolderNotFound: "پوشه پیدا نشد.", errFileNotFound: "فایل پیدا نشد.",
        errCopyInItself: "پوشه را نمی‌توان به درون خودش برد:", errOpen: "باز نشد.", errUploadNoFiles: "فایلی انتخاب نشده است.",
        errMaxTargets: "شمار موردها بیش از حد است؛ حداکثر:"
    };

    function say(error) {
        var parts = Array.isArray(error) ? error : (error ? [error] : []);
        message.textContent = parts.map(function (item) { return ERRORS[item] || item; }).join(" ");
    }

    function call(command, fields, files) {
        var body = new FormData();
        body.append("cmd", command);
        Object.keys(fields || {}).forEach(function (key) {
            [].concat(fields[key]).forEach(function (value) { body.append(key, value); });
        });
        (files || []).forEach(function (file) { body.append("upload[]", file, file.name); });
        var reading = command === "open";
        var request = reading
            ? fetch(connector + "?" + new URLSearchParams(body).toString(), { credentials: "same-origin", cache: "no-store" })
            : fetch(connector, { method: "POST", body: body, credentials: "same-origin",
                headers: { "RequestVerificationToken": tokenField ? tokenField.value : "" } });
        if (!reading) { say(null); }
        return request.then(function (response) { return response.json(); }).then(function (answer) {
            if (answer.error || answer.warning) { say(answer.error || answer.warning); }
            if (answer.error) { throw answer.error; }
            return answer;
        });
    }

    function fits(file) {
        if (file.mime === "directory" || kind === "all") { return true; }
        if (kind === "document") { return file.mime === "application/pdf"; }
        return file.mime.indexOf(kind + "/") === 0;
    }

    function open(hash) {
        return call("open", hash ? { target: hash, tree: 1 } : { init: 1, tree: 1 }).then(function (answer) {
            cwd = answer.cwd;
            options = answer.options || {};
            selected = [];
            // At a volume's root the other volumes are listed beside its folders, so each can be opened.
            render(answer.files.filter(function (file) {
                return file.phash === cwd.hash || (!cwd.phash && file.isroot && file.hash !== cwd.hash);
            }));
        }).catch(function () { });
    }

    function render(files) {
        path.textContent = "";
        if (cwd.phash) {
            var up = document.createElement("a");
            up.href = "#"; up.textContent = "↑ پوشهٔ بالاتر";
            up.addEventListener("click", function (event) { event.preventDefault(); open(cwd.phash); });
            path.append(up, " ");
        }
        path.append(options.path || cwd.name);
        if (paste) { paste.hidden = cut.length === 0 || !cwd.write; }
        if (choose) { choose.disabled = true; }
        list.textContent = "";
        files.filter(fits).sort(function (a, b) {
            return (a.mime === "directory") === (b.mime === "directory") ? a.name.localeCompare(b.name) : (a.mime === "directory" ? -1 : 1);
        }).forEach(function (file) { list.append(item(file)); });
    }

    function item(file) {
        var li = document.createElement("li");
        li.dataset.hash = file.hash;
        var title = document.createElement("a");
        title.textContent = file.name;
        if (file.mime === "directory") {
            title.href = "#"; title.dataset.open = "";
            title.addEventListener("click", function (event) { event.preventDefault(); open(file.hash); });
        } else {
            title.href = file.url; title.target = "_blank";
            if (file.tmb && file.tmb !== "1") {
                var image = document.createElement("img");
                image.src = (options.tmbUrl || "") + encodeURIComponent(file.tmb) + "?v=" + file.ts;
                image.alt = file.name;
                li.append(image);
            }
            li.addEventListener("click", function (event) {
                if (!picker || event.target.tagName === "BUTTON" || event.target.tagName === "A") { return; }
                if (!multiple) { selected = []; list.querySelectorAll("li.selected").forEach(function (el) { el.classList.remove("selected"); }); }
                var at = selected.indexOf(file);
                if (at < 0) { selected.push(file); li.classList.add("selected"); } else { selected.splice(at, 1); li.classList.remove("selected"); }
                choose.disabled = selected.length === 0;
            });
        }
        li.append(title);
        var buttons = document.createElement("div");
        if (canManage && file.write && !file.locked) {
            buttons.append(button("تغییر نام", function () {
                var name = window.prompt("نام تازه:", file.name);
                if (name && name !== file.name) { call("rename", { target: file.hash, name: name }).then(refresh, refresh); }
            }), button("جابه‌جایی", function () {
                cut = [file.hash];
                message.textContent = "«" + file.name + "» را به پوشهٔ مقصد ببرید و «جابه‌جایی به این پوشه» را بزنید.";
                if (paste) { paste.hidden = !cwd.write; }
            }));
        }
        if (canDelete && file.write && !file.locked) {
            buttons.append(button("حذف", function () {
                if (window.confirm("«" + file.name + "» حذف شود؟")) { call("rm", { "targets[]": [file.hash] }).then(refresh, refresh); }
            }));
        }
        li.append(buttons);
        return li;
    }

    function button(text, action) {
        var element = document.createElement("button");
        element.type = "button";
        element.textContent = text;
        element.addEventListener("click", action);
        return element;
    }

    function refresh() { return open(cwd.hash); }

    var upload = part("upload");
    if (upload) {
        upload.addEventListener("change", function () {
            var files = Array.prototype.slice.call(upload.files, 0, Number(root.dataset.maxFiles) || 20);
            if (files.length) { call("upload", { target: cwd.hash }, files).then(refresh, refresh); }
            upload.value = "";
        });
    }
    var mkdir = part("mkdir");
    if (mkdir) {
        mkdir.addEventListener("click", function () {
            var name = window.prompt("نام پوشه:");
            if (name) { call("mkdir", { target: cwd.hash, name: name }).then(refresh, refresh); }
        });
    }
    if (paste) {
        paste.addEventListener("click", function () {
            call("paste", { dst: cwd.hash, "targets[]": cut, cut: 1 }).then(function () { cut = []; return refresh(); }, refresh);
        });
    }
    if (choose) {
        choose.addEventListener("click", function () {
            var files = selected.map(function (file) { return { url: file.url, name: file.name, mime: file.mime, hash: file.hash }; });
            var target = window.opener || (window.parent !== window ? window.parent : null);
            if (target) { target.postMessage({ type: "zenvavel:media-picked", files: files }, window.location.origin); }
            window.dispatchEvent(new CustomEvent("zenvavel:media-picked", { detail: files }));
            if (window.opener) { window.close(); }
        });
    }
    open(null);
})();
