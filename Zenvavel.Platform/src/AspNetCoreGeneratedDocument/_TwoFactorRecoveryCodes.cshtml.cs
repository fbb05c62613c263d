/*
 * Renders a warning card that shows a user's two-factor recovery codes from a
 * TwoFactorRecoveryCodesModel, then a link to continue. ExecuteAsync writes fixed HTML and adds
 * the account label only when it has text. It then shows either a grid of the codes or an error
 * alert when the list is empty. With codes present, a hidden textarea holds all of them joined by
 * newlines, and the copy and download buttons point to it and to a feedback span by id through
 * data attributes. The footer anchor is passed through SiteLocalUrlTagHelper with its href taken
 * from Model.ContinueUrl.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Features_Identity_Views_Shared__TwoFactorRecoveryCodes), @"mvc.1.0.view", @"/Features/Identity/Views/Shared/_TwoFactorRecoveryCodes.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    #line hidden
    using System;
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using global::Zenvavel.Framework.Core.Localization;
    using global::Zenvavel.Platform.Features.Identity.Models;
    using global::Zenvavel.Framework.Web.Ui;
    #nullable restore
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
using Zenvavel.Framework.Web.Ui;

#line default
#line hidden
#nullable disable
    // The page is typed to TwoFactorRecoveryCodesModel, so Model below exposes AccountLabel, Codes
    // and ContinueUrl.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Features/Identity/Views/Shared/_TwoFactorRecoveryCodes.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Features_Identity_Views_Shared__TwoFactorRecoveryCodes : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<TwoFactorRecoveryCodesModel>
    #nullable disable
    {
        #pragma warning disable 1998
        #pragma warning restore 1998
        #nullable restore
        #line hidden
        /// <summary>
        /// Properties marked RazorInject are assigned by the view activator before ExecuteAsync
        /// runs, and the default! initializers only quiet nullable warnings.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public ITranslator T { get; private set; } = default!;
        #nullable disable
        #nullable restore
        #line hidden
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        #line hidden
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        #line hidden
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        #line hidden
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        #line hidden
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<TwoFactorRecoveryCodesModel> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// Holds the context of the tag helper element being rendered; it is set by the scope
        /// manager's Begin and replaced by End.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #nullable restore
        /// <summary>
        /// Runs every tag helper added to the current execution context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #nullable disable
        private string __tagHelperStringValueBuffer;
        #nullable restore
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // The scope manager is created on first use because it needs this page's
                // StartTagHelperWritingScope and EndTagHelperWritingScope, which buffer tag helper
                // child content instead of writing it straight out.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        #nullable disable
        /// <summary>
        /// A fresh instance is assigned on each render, just before it is added to the anchor's
        /// context.
        /// </summary>
        private global::Zenvavel.Framework.Web.Ui.SiteLocalUrlTagHelper __Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper;
        #nullable restore
        /// <summary>
        /// Static and shared across renders, and an HtmlString, so the class value is written as-is
        /// without encoding.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-primary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"
<div class=""card border-warning shadow-sm"" data-two-factor-panel>
    <div class=""card-header bg-warning-subtle border-warning-subtle"">
        <div class=""d-flex align-items-start gap-3"">
            <span class=""avatar-sm flex-shrink-0"">
                <span class=""avatar-title rounded-circle bg-warning text-dark fs-4"">
                    <i class=""ri-key-2-line"" aria-hidden=""true""></i>
                </span>
            </span>
            <div>
                <h2 class=""card-title fs-5 mb-1"">کدهای بازیابی را همین حالا ذخیره کنید</h2>
                <p class=""mb-0 small"">
                    این تنها بار است که متن این کدها نمایش داده می‌شود. پس از ترک صفحه امکان بازیابی دوبارهٔ آن‌ها وجود ندارد.
                </p>
            </div>
        </div>
    </div>

    <div class=""card-body"">
        <div class=""alert alert-danger d-flex gap-2"" role=""alert"">
            <i class=""ri-error-warning-line fs-5 flex-shrink-0"" aria-hidden=""true""></i>
            <div>
                هر کد فقط یک‌بار قابل است");
            // This continues the previous literal in the middle of a word, and since both calls
            // append to the same output the sentence appears unbroken.
            WriteLiteral(@"فاده است. آن‌ها را خارج از دستگاه اصلی و در جای امن نگه دارید؛
                تصویر صفحه یا ارسال در پیام‌رسان روش امنی نیست.
            </div>
        </div>

");
#nullable restore
             // A null, empty or whitespace-only label skips the whole account line rather than
             // printing an empty strong element.
             if (!string.IsNullOrWhiteSpace(Model.AccountLabel))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <p class=\"small text-muted mb-3\">\n                حساب: <strong dir=\"ltr\">");
#nullable restore
                                   // Write HTML-encodes the label, and dir ltr keeps a
                                   // left-to-right value readable inside the right-to-left page.
                                   Write(Model.AccountLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\n            </p>\n");
#nullable restore
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
#nullable restore
             // Codes is read directly here, so it must not be null. An empty list falls through to
             // the error alert in the else branch.
             if (Model.Codes.Count > 0)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"row row-cols-1 row-cols-sm-2 g-2\" dir=\"ltr\" aria-label=\"کدهای بازیابی\">\n");
#nullable restore
                    // Each code gets its own column, with one column on narrow screens and two
                    // from the small breakpoint up.
                    foreach (string code in Model.Codes)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                    <div class=""col"">
                        <div class=""border rounded-2 bg-light px-3 py-2 text-center"">
                            <code class=""fs-6 text-dark user-select-all"">");
#nullable restore
                                                                    // Write encodes the code, and user-select-all on the
                                                                    // surrounding element lets one click select the
                                                                    // whole code.
                                                                    Write(code);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code>\n                        </div>\n                    </div>\n");
#nullable restore
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </div>\n");
            // This textarea's id is the selector named by both buttons' data attributes, so
            // changing one requires changing the others.
            WriteLiteral("            <textarea id=\"two-factor-recovery-codes-export\"\n                      class=\"visually-hidden\"\n                      readonly\n                      aria-hidden=\"true\">");
#nullable restore
                                 // Codes ["a1", "b2"] become "a1", a line break, then "b2".
                                 // Environment.NewLine makes that break CRLF on a Windows server
                                 // and LF elsewhere, and Write encodes the joined text.
                                 Write(string.Join(Environment.NewLine, Model.Codes));

#line default
#line hidden
#nullable disable
            WriteLiteral("</textarea>\n");
            // The buttons are type button, so they never submit an enclosing form. Their targets
            // and the download file name are supplied only as data attributes.
            WriteLiteral(@"            <div class=""d-flex gap-2 flex-wrap mt-4"">
                <button type=""button""
                        class=""btn btn-soft-primary""
                        data-two-factor-copy-target=""#two-factor-recovery-codes-export""
                        data-two-factor-feedback-target=""#two-factor-recovery-feedback"">
                    <i class=""ri-file-copy-line align-bottom me-1"" aria-hidden=""true""></i>
                    کپی همهٔ کدها
                </button>
                <button type=""button""
                        class=""btn btn-soft-secondary""
                        data-two-factor-download-target=""#two-factor-recovery-codes-export""
                        data-two-factor-download-name=""zenvavel-recovery-codes.txt""
                        data-two-factor-feedback-target=""#two-factor-recovery-feedback"">
                    <i class=""ri-download-2-line align-bottom me-1"" aria-hidden=""true""></i>
                    دانلود فایل متنی
                </button>
                <span id=""two-factor-re");
            // The span's id matches data-two-factor-feedback-target on both buttons, and aria-live
            // polite lets screen readers announce text placed in it.
            WriteLiteral("covery-feedback\"\n                      class=\"small text-success align-self-center\"\n                      role=\"status\"\n                      aria-live=\"polite\"></span>\n            ");
            WriteLiteral("</div>\n");
#nullable restore
            }
            else
            {

#line default
#line hidden
#nullable disable
            // This branch replaces the buttons and the textarea entirely, so there is nothing to
            // copy or download when no codes were issued.
            WriteLiteral(@"            <div class=""alert alert-danger mb-0"" role=""alert"">
                کد بازیابی صادر نشد. بدون ترک این صفحه با مدیر سایت تماس بگیرید.
            </div>
");
#nullable restore
            }

#line default
#line hidden
#nullable disable
            // Closes the card body and opens the footer, which is rendered in both branches.
            WriteLiteral("    </div>\n\n    <div class=\"card-footer bg-transparent d-flex justify-content-end\">\n        ");
            // Begin pushes a new context for the anchor. The lambda only holds the child content,
            // and it is written when that content is requested.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "aea9508f735c0e4297f4fc08a31813845d00fec78ebd39104b75b19b8916344d11147", async() => {
                WriteLiteral(@"
            کدها را ذخیره کردم؛ ادامه
            <i class=""ri-arrow-left-line align-bottom ms-1"" aria-hidden=""true""></i>
        ");
            }
            );
            __Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper = CreateTagHelper<global::Zenvavel.Framework.Web.Ui.SiteLocalUrlTagHelper>();
            __tagHelperExecutionContext.Add(__Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper);
            // The href is collected as one attribute value so that SiteLocalUrlTagHelper can read
            // it from the context.
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "href", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
#nullable restore
// Model.ContinueUrl is the only part of the href, and false marks it as a value that is not a
// literal.
AddHtmlAttributeValue("", 3757, Model.ContinueUrl, 3757, 18, false);

#line default
#line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            // The static class attribute is added after href, so the element's attributes keep
            // that order.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Runs SiteLocalUrlTagHelper, which can change the anchor's attributes or content.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If the helper left the content untouched, SetOutputContentAsync runs the stored
            // lambda to fill in the link text.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End pops the anchor's scope and restores the previous execution context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Closes the footer and then the outer card.
            WriteLiteral("\n    </div>\n</div>\n");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
