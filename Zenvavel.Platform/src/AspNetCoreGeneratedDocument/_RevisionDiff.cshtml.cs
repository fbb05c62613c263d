/*
 * Renders a side-by-side comparison of two revisions from a list of RevisionCompareField entries,
 * each supplying a label, before and after text, a Changed flag and a Monospace flag. A null or
 * empty list produces only a prompt to compare two versions. Otherwise a summary line counts
 * changed fields against the total, then each field gets a heading, a status badge and two pre
 * panels, older first and newer second. Changed drives badge colour, badge text and an extra
 * border on the newer panel, while Monospace picks font and text direction for both panels.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Shared__RevisionDiff), @"mvc.1.0.view", @"/Views/Shared/_RevisionDiff.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
using Zenvavel.Framework.Web.Mvc;

#line default
#line hidden
#nullable disable
#nullable restore
using Zenvavel.Framework.Web.Ui;

#line default
#line hidden
#nullable disable
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_RevisionDiff.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__RevisionDiff : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<System.Collections.Generic.IReadOnlyList<Zenvavel.Framework.Web.Ui.RevisionCompareField>>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The changed count is taken before the empty check and guards null itself, because
            // LINQ's Count on a null source throws. For five fields with two marked Changed,
            // changed is 2 and the header later reads 2 of 5.
            System.Collections.Generic.IReadOnlyList<Zenvavel.Framework.Web.Ui.RevisionCompareField> model = Model;
            var changed = model is null
                ? 0
                : model.Count(field => field.Changed);

            WriteLiteral("\n");
#nullable restore
    
// Model and the local model hold the same reference, so this test matches the guard above. An
// empty list takes this branch too, and changed stays at 0 without being shown.
if (Model == null || Model.Count == 0)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"text-center text-muted py-5\">\n        برای دیدن تفاوت\u200Cها، یک نسخه را با نسخهٔ دیگر مقایسه کنید.\n    </div>\n");
#nullable restore
}
else
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"d-flex align-items-center gap-2 mb-3 small text-muted\">\n        <span class=\"badge bg-warning-subtle text-warning\">تغییر کرده</span>\n        <span>\u200F");
#nullable restore
Write(changed);

#line default
#line hidden
#nullable disable
            WriteLiteral(" مورد از ");
#nullable restore
                         // This is the list's Count property, the total including unchanged
                         // fields, unlike the predicate count taken earlier.
                         Write(Model.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(" فیلد</span>\n        <span class=\"ms-auto d-none d-md-inline\">راست: نسخهٔ قدیمی\u200Cتر · چپ: نسخهٔ جدیدتر</span>\n    </div>\n");
#nullable restore
    // Every field is rendered in list order, unchanged ones included, so the reader sees the full
    // record with the status badges telling the fields apart.
    foreach (var field in Model)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"mb-4\">\n            <div class=\"d-flex align-items-center gap-2 mb-2\">\n                <h6 class=\"mb-0\">");
#nullable restore
                           // Write HTML-encodes string values, so labels, and further down the
                           // Before and After text, appear literally rather than being parsed as
                           // markup.
                           Write(field.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h6>\n                <span");
            // The last argument is how many WriteAttributeValue calls follow before
            // EndWriteAttribute: here the fixed badge class and the conditional colour. It must
            // stay in step if values are added or removed.
            BeginWriteAttribute("class", " class=\"", 841, "\"", 941, 2);
            WriteAttributeValue("", 849, "badge", 849, 5, true);
#nullable restore
WriteAttributeValue("", 854, field.Changed ? "bg-warning-subtle text-warning" : "bg-success-subtle text-success", 855, 86, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                    ");
#nullable restore
               Write(field.Changed ? "تغییر کرده" : "بدون تغییر");

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                </span>\n            </div>\n            <div class=\"row g-3\">\n                <div class=\"col-md-6\">\n                    <div class=\"small text-muted mb-1\">قدیمی\u200Cتر</div>\n                    <pre");
            // Monospace fields get font-monospace, and pre keeps their line breaks and spacing.
            // Other fields get text-wrap, so long prose wraps inside the panel instead of forcing
            // horizontal scrolling.
            BeginWriteAttribute("class", " class=\"", 1221, "\"", 1313, 6);
            WriteAttributeValue("", 1229, field.Monospace ? "font-monospace" : "text-wrap", 1229, 51, false);
            WriteAttributeValue(" ", 1280, "bg-light", 1281, 9, true);
            WriteAttributeValue(" ", 1289, "border", 1290, 7, true);
            WriteAttributeValue(" ", 1296, "rounded", 1297, 8, true);
            WriteAttributeValue(" ", 1304, "p-3", 1305, 4, true);
            WriteAttributeValue(" ", 1308, "mb-0", 1309, 5, true);
            EndWriteAttribute();
            // Monospace content is forced left-to-right. For other text, dir=auto lets the browser
            // take the direction from the first strong character, so Persian and Latin values each
            // align naturally.
            BeginWriteAttribute("dir", "\n                         dir=\"", 1314, "\"", 1380, 1);
#nullable restore
WriteAttributeValue("", 1345, field.Monospace ? "ltr" : "auto", 1345, 35, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The 24rem cap with overflow:auto keeps a very long value from stretching the row;
            // the value scrolls inside its own panel instead.
            WriteLiteral("\n                         style=\"max-height:24rem;overflow:auto\">");
#nullable restore
                                                          Write(field.Before);

#line default
#line hidden
#nullable disable
            WriteLiteral("</pre>\n                </div>\n                <div class=\"col-md-6\">\n                    <div class=\"small text-muted mb-1\">جدیدتر</div>\n                    <pre");
            // The newer panel's class list declares seven values against six for the older one
            // because of the conditional border-warning entry. That entry is the only styling
            // difference between the two panels.
            BeginWriteAttribute("class", " class=\"", 1620, "\"", 1753, 7);
            WriteAttributeValue("", 1628, field.Monospace ? "font-monospace" : "text-wrap", 1628, 51, false);
#nullable restore
WriteAttributeValue(" ", 1679, field.Changed ? "border-warning" : "", 1680, 40, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 1720, "bg-light", 1721, 9, true);
            WriteAttributeValue(" ", 1729, "border", 1730, 7, true);
            WriteAttributeValue(" ", 1736, "rounded", 1737, 8, true);
            WriteAttributeValue(" ", 1744, "p-3", 1745, 4, true);
            WriteAttributeValue(" ", 1748, "mb-0", 1749, 5, true);
            EndWriteAttribute();
            BeginWriteAttribute("dir", "\n                         dir=\"", 1754, "\"", 1820, 1);
#nullable restore
WriteAttributeValue("", 1785, field.Monospace ? "ltr" : "auto", 1785, 35, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\n                         style=\"max-height:24rem;overflow:auto\">");
#nullable restore
                                                          Write(field.After);

#line default
#line hidden
#nullable disable
            WriteLiteral("</pre>\n                </div>\n            </div>\n        </div>\n");
#nullable restore
    }
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998

        /// <summary>
        /// T and the other injected properties are filled by the view activator before ExecuteAsync
        /// runs. Html's type argument tracks the page model type,
        /// IReadOnlyList&lt;RevisionCompareField&gt;.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Zenvavel.Framework.Core.Localization.ITranslator T { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<System.Collections.Generic.IReadOnlyList<Zenvavel.Framework.Web.Ui.RevisionCompareField>> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
