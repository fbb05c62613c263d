// Page-side client of the guide buttons GuideTagHelper renders: a click fetches the button's
// data-guide-url (GET /guide/{audience}/{key}) and shows the article, or the answer's message when
// the guide could not be had, in one dialog per page.
(function () {
    "use strict";
    if (window.zenvavelGuide) {
        return;
    }

    var dialog = null;

    function open() {
        if (!dialog) {
            dialog = document.createElement("dialog");
            dialog.className = "zenvavel-guide-dialog";
            dialog.setAttribute("dir", document.documentElement.dir || "rtl");
            dialog.innerHTML = '<header class="zenvavel-guide-header"><h2 class="zenvavel-guide-title"></h2>' +
                '<button type="button" class="zenvavel-guide-close" aria-label="بستن">&times;</button></header>' +
                '<p class="zenvavel-guide-summary"></p><div class="zenvavel-guide-body"></div>';
            dialog.querySelector(".zenvavel-guide-close").addEventListener("click", function () {
                dialog.close();
            });
            document.body.appendChild(dialog);
        }

        if (!dialog.open) {
            dialog.showModal();
        }

        return dialog;
    }

    function show(title, summary, html, message) {
        var box = open();
        box.querySelector(".zenvavel-guide-title").textContent = title || "";
        box.querySelector(".zenvavel-guide-summary").textContent = summary || "";
        var body = box.querySelector(".zenvavel-guide-body");
        if (message) {
            body.innerHTML = "";
            var note = document.createElement("p");
            note.className = "zenvavel-guide-message";
            note.setAttribute("role", "alert");
            note.textContent = message;
            body.appendChild(note);
        } else {
            // GuideHtmlRenderer has already encoded and sanitized the article.
            body.innerHTML = html || "";
        }
    }

    function load(button) {
        var screen = button.getAttribute("data-guide-screen") || "";
        show(screen, "", "", "در حال بارگذاری راهنما…");
        return fetch(button.getAttribute("data-guide-url"), { credentials: "same-origin", headers: { Accept: "application/json" } })
            .then(function (response) {
                if (!response.ok) {
                    throw new Error("راهنما در دسترس نیست.");
                }
                return response.json();
            })
            .then(function (guide) {
                if (guide.success) {
                    show(guide.title || screen, guide.summary, guide.html, null);
                } else {
                    show(screen, "", "", guide.message || "راهنما در دسترس نیست.");
                }
            })
            .catch(function (error) {
                show(screen, "", "", error.message || "راهنما در دسترس نیست.");
            });
    }

    document.addEventListener("click", function (event) {
        var button = event.target.closest("[data-zenvavel-guide]");
        if (button) {
            event.preventDefault();
            load(button);
        }
    });

    window.zenvavelGuide = { open: load };
})();
