/*
 * Renders the admin detail page for one SMS message from a SmsMessageDetail model. It first puts
 * the title and breadcrumb into ViewData and writes an anti-forgery token and a root element that
 * carries the message id. It then lays out a two-column page. The left column holds the status
 * header with the action buttons, the message text, the parameter table, the error block and the
 * template card or a warning. The right column holds timing, sending and relation cards. Output is
 * written strictly in document order by ExecuteAsync, and a Scripts section adds one script asset
 * through a tag helper. The cancel and resend buttons have no form or inline handler, so their
 * data attributes, the message id attribute and the token are the hooks this markup leaves for
 * client script.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Features_Sms_Views_SmsHistory_Details), @"mvc.1.0.view", @"/Features/Sms/Views/SmsHistory/Details.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
    using global::Microsoft.AspNetCore.Razor;
    using global::Microsoft.AspNetCore.Razor.Hosting;
    using global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using global::Zenvavel.Framework.Core.Globalization;
    using global::Zenvavel.Framework.Core.Localization;
    using global::Zenvavel.Platform;
#line (6,1)-(7,33) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
using Zenvavel.Framework.Web.Assets;

#line default
#line hidden
#nullable restore
#line (1,1)-(2,86) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
using Zenvavel.Platform.Features.Sms.Models;

#nullable restore
#line (2,88)-(3,4) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
using Zenvavel.Framework.Web.Ui;


#line default
#line hidden
#nullable restore
    /// <summary>
    /// The Identifier metadata ties this class to its view path. CreateNewOnMetadataUpdate makes
    /// hot reload build a fresh type instead of patching this one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Features/Sms/Views/SmsHistory/Details.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Features_Sms_Views_SmsHistory_Details : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Zenvavel.Platform.Features.Sms.Models.SmsMessageDetail>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Everything is emitted through Write, which HTML-encodes values, or WriteLiteral, which
        /// emits fixed markup unchanged. Conditional blocks decide which literal runs are written
        /// at all.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (4,2)-(7,22) "src/Features/Sms/Views/SmsHistory/Details.cshtml"

    ViewData["Title"] = "جزئیات پیامک";
    // Each breadcrumb entry pairs a label with a path. The last entry, the recipient's formatted
    // phone, passes null as its path and is the only entry without one.
    ViewData["Zenvavel.Breadcrumb"] = new[]
    {
        new BreadcrumbItem("داشبورد", "/admin"),
        new BreadcrumbItem("پیامک", "/admin/sms"),
        new BreadcrumbItem("تاریخچه", "/admin/sms/history"),
        new BreadcrumbItem(SmsDisplay.Phone(Model.Summary.Recipient), null)
    };
    // item is only a shorter name for Model.Summary. Fields that live on the detail model itself,
    // such as ErrorCode, BatchId or Parameters, are still read from Model.
    var item = Model.Summary;
    // The as-cast yields null for a missing key, a null value or any non-bool value. Comparing
    // with true turns all of those into false. For example, a string "true" stored under CanSend
    // hides the buttons.
    var canSend = ViewData["CanSend"] as bool? == true;

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");
#nullable restore
#line (14,1)-(15,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// The anti-forgery token is written once near the top of the page, outside any form.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable

            WriteLiteral("\n\n<div id=\"sms-detail\" data-message-id=\"");
#nullable restore
#line (17,43)-(17,51) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// item.Id goes through Write, so it is HTML-encoded inside the data-message-id attribute value.
Write(item.Id);

#line default
#line hidden
#nullable disable

            WriteLiteral("\">\n    <div class=\"row\">\n        <div class=\"col-lg-7\">\n            <div class=\"card\">\n                <div class=\"card-header d-flex flex-wrap justify-content-between align-items-center gap-2\">\n                    <h5 class=\"card-title mb-0\">\n                        <span");
            // The class value is assembled from six pieces and the numbers are positions and
            // lengths in the view. For a tone value t, the result is "badge bg-t-subtle text-t".
            BeginWriteAttribute("class", " class=\"", 869, "\"", 957, 6);
            WriteAttributeValue("", 877, "badge", 877, 5, true);
            // The " " prefix puts the space before "bg-". The true flag marks a literal piece,
            // while the false flag on the computed pieces means they are encoded.
            WriteAttributeValue(" ", 882, "bg-", 883, 4, true);
#nullable restore
#line (24,32)-(24,70) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// Tone is called here and again for the text- class. Both calls receive the same status.
WriteAttributeValue("", 886, SmsDisplay.Tone(item.Status), 886, 29, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 915, "-subtle", 915, 7, true);
            WriteAttributeValue(" ", 922, "text-", 923, 6, true);
#nullable restore
#line (24,61)-(24,99) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// This second call to Tone supplies the text- class, so background and text share one tone name.
WriteAttributeValue("", 928, SmsDisplay.Tone(item.Status), 928, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                            <i");
            // The icon class is "bi" followed by a space and whatever SmsDisplay.Icon returns for
            // the status.
            BeginWriteAttribute("class", " class=\"", 990, "\"", 1030, 2);
            WriteAttributeValue("", 998, "bi", 998,2, true);
#nullable restore
#line (25,35)-(25,66) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
WriteAttributeValue(" ", 1000, SmsDisplay.Icon(item.Status), 1001, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></i> ");
#nullable restore
#line (25,71)-(25,102) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
Write(SmsDisplay.Label(item.Status));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                        </span>\n                        <span dir=\"ltr\">");
#nullable restore
#line (27,41)-(27,72) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// The phone sits in a dir="ltr" span so its digits and any leading sign keep their order inside
// the right-to-left page.
Write(SmsDisplay.Phone(item.Recipient));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                    </h5>\n");
#nullable restore
#line (29,22)-(42,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                    // canSend gates the whole button group. The resend button appears whenever
                    // canSend is true, and the cancel button needs both canSend and
                    // Model.CanCancel.
                    if (canSend)
                    {
#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div class=\"d-flex gap-2\">\n");
#nullable restore
#line (32,32)-(36,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                            if (Model.CanCancel)
                            {
#line default
#line hidden
#nullable disable
            WriteLiteral("                                <button type=\"button\" class=\"btn btn-sm btn-soft-danger\" data-sms-cancel>\n                                    <i class=\"bi bi-slash-circle\"></i> لغو ارسال\n                                </button>\n");
#nullable restore
                            }
#line default
#line hidden
#nullable disable
            WriteLiteral("                            <button type=\"button\" class=\"btn btn-sm btn-soft-primary\" data-sms-resend>\n                                <i class=\"bi bi-arrow-repeat\"></i> ارسال دوباره\n                            </button>\n                        </div>\n");
#nullable restore
#line (42,28)-(43,2) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("                </div>\n                <div class=\"card-body\">\n");
#nullable restore
#line (46,22)-(52,2) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                    // Null, empty and whitespace-only text all skip both the text box and the
                    // Persian note that follows it.
                    if (!string.IsNullOrWhiteSpace(item.Text))
                    {
#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div class=\"bg-light rounded p-3 mb-3\">");
            // Write encodes the message text, so any angle brackets in it show as characters and
            // are not parsed as markup.
            Write(item.Text);
            WriteLiteral("</div>\n                        <p class=\"text-muted small\">\n                            این متن رونوشت سایت است؛ متن واقعی را درگاه از قالب خودش می\u200Cسازد و ممکن است\n                            پس از ویرایش در پنل درگاه با این تفاوت داشته باشد.\n                        </p>\n");
#nullable restore
                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");
#nullable restore
#line (54,22)-(69,2) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                    // Count is read directly, so Parameters must not be null. An empty list omits
                    // the heading and the table entirely.
                    if (Model.Parameters.Count > 0)
                    {
#line default
#line hidden
#nullable disable
            WriteLiteral("                        <h6 class=\"text-muted small text-uppercase mt-3\">پارامترهای ارسال\u200Cشده</h6>\n                        <table class=\"table table-sm align-middle\">\n                            <tbody>\n");
#nullable restore
#line (60,32)-(64,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                                // Each parameter becomes one row, with its name in a left-to-right
                                // code cell and its text encoded in the second cell.
                                foreach (var parameter in Model.Parameters)
                                {
#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr>\n                                        <td style=\"width: 12rem;\"><code dir=\"ltr\">");
            Write(parameter.Name);
            WriteLiteral("</code></td>\n                                        <td>");
            Write(parameter.Text);
            WriteLiteral("</td>\n                                    </tr>\n");
#nullable restore
                                }
#line default
#line hidden
#nullable disable
            WriteLiteral("                            </tbody>\n                        </table>\n");
#nullable restore
#line (66,28)-(67,2) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");
#nullable restore
#line (70,22)-(78,2) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                    // ErrorCode is checked only inside this block, so a code with no error message
                    // is never shown.
                    if (!string.IsNullOrWhiteSpace(item.ErrorMessage))
                    {
#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div class=\"alert alert-danger mb-0\">\n                            <div class=\"fw-medium\">علت ناموفق بودن</div>\n                            <div>");
            Write(item.ErrorMessage);
            WriteLiteral("</div>\n");
#nullable restore
#line (75,32)-(79,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                            // The code is shown under the message only when it has non-whitespace
                            // content.
                            if (!string.IsNullOrWhiteSpace(Model.ErrorCode))
                            {
#line default
#line hidden
#nullable disable
            WriteLiteral("                                <code class=\"d-block mt-1\" dir=\"ltr\">");
            Write(Model.ErrorCode);
            WriteLiteral("</code>\n");
#nullable restore
                            }
#line default
#line hidden
#nullable disable
            WriteLiteral("                        </div>\n");
#nullable restore
#line (79,28)-(80,2) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("                </div>\n            </div>\n\n");
#nullable restore
#line (84,18)-(97,15) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                // The property pattern both tests Descriptor for null and binds it to descriptor.
                // The else-if branch runs only when there is no descriptor but item.TemplateCode
                // is non-empty. When both are missing, no template section appears.
                if (Model.Descriptor is { } descriptor)
                {
#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"card\">\n                    <div class=\"card-header\">\n                        <h5 class=\"card-title mb-0\">قالب</h5>\n                    </div>\n                    <div class=\"card-body\">\n                        <dl class=\"row mb-0\">\n                            <dt class=\"col-sm-4 text-muted small\">عنوان</dt>\n                            <dd class=\"col-sm-8\">");
            Write(descriptor.Title);
            WriteLiteral("</dd>\n\n                            <dt class=\"col-sm-4 text-muted small\">کد</dt>\n                            <dd class=\"col-sm-8\"><code dir=\"ltr\">");
            Write(descriptor.Code);
            WriteLiteral("</code></dd>\n\n                            <dt class=\"col-sm-4 text-muted small\">شناسه در درگاه</dt>\n                            <dd class=\"col-sm-8 mb-0\">\n                                <code dir=\"ltr\">");
            // A null provider template id is shown as an em dash so the row is never blank.
            Write(Model.ProviderTemplateId ?? "—");
            WriteLiteral("</code>\n                            </dd>\n                        </dl>\n                        ");
            // Begin pushes a new execution context for the link and registers the lambda as its
            // child content, which is rendered later only if needed.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "edd82a8fbe8ed57fcdd0f6fbd4c9668ba4e893876a79f262aaa87719440569db18027", async() => {
                WriteLiteral("\n                            نگاشت این قالب\n                        ");
            }
            );
            // The helper instance is created per use and stored in the shared field, then attached
            // to the current execution context.
            __Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper = CreateTagHelper<global::Zenvavel.Framework.Web.Ui.SiteLocalUrlTagHelper>();
            __tagHelperExecutionContext.Add(__Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper);
            // The href is composed of two values. The template code is encoded, so a code "otp"
            // yields "/admin/sms/templates/otp".
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "href", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 4806, "/admin/sms/templates/", 4806, 21, true);
            AddHtmlAttributeValue("", 4827, descriptor.Code, 4827, 16, false);
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            // The static class attribute is added after href, so it follows href in the element's
            // attribute list.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // The runner executes every attached helper. If none replaced the content, the
            // buffered child content from the lambda is rendered before the element is written.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End pops the scope and restores the previous execution context. Without it, the
            // shared field would still point at this link when the next tag helper block starts.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                    </div>\n                </div>\n");
#nullable restore
#line (96,24)-(102,15) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                }
                else if (!string.IsNullOrEmpty(item.TemplateCode))
                {
#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"alert alert-warning\">\n                    قالب <code dir=\"ltr\">");
            // The stored template code is still printed so the admin can see which code no longer
            // resolves to a descriptor.
            Write(item.TemplateCode);
            WriteLiteral("</code> دیگر در کد سایت اعلام نشده است —\n                    احتمالاً افزونه\u200Cای که آن را تعریف می\u200Cکرد حذف شده است.\n                </div>\n");
#nullable restore
                }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </div>\n\n        <div class=\"col-lg-5\">\n            <div class=\"card\">\n                <div class=\"card-header\"><h5 class=\"card-title mb-0\">زمان\u200Cبندی</h5></div>\n                <div class=\"card-body\">\n                    <dl class=\"row mb-0\">\n                        <dt class=\"col-5 text-muted small\">ثبت</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line (113,44)-(113,97) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// The creation time is always shown, formatted with time of day by PersianDate.Format.
Write(PersianDate.Format(item.CreatedOnUtc, withTime: true));

#line default
#line hidden
#nullable disable

            WriteLiteral("</dd>\n\n");
#nullable restore
#line (115,30)-(119,15) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                        // The scheduled row appears only when ScheduledForUtc has a value, which
                        // the pattern binds to scheduled.
                        if (item.ScheduledForUtc is { } scheduled)
                        {
#line default
#line hidden
#nullable disable
            WriteLiteral("                            <dt class=\"col-5 text-muted small\">زمان\u200Cبندی برای</dt>\n                            <dd class=\"col-7\">");
            Write(PersianDate.Format(scheduled, withTime: true));
            WriteLiteral("</dd>\n");
#nullable restore
                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("\n                        <dt class=\"col-5 text-muted small\">ارسال</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line (120,102)-(120,182) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// A null SentOnUtc shows an em dash; any other value is formatted with time.
Write(item.SentOnUtc == null ? "—" : PersianDate.Format(item.SentOnUtc, withTime: true));

#line default
#line hidden
#nullable disable

            WriteLiteral("</dd>\n\n                        <dt class=\"col-5 text-muted small\">تحویل</dt>\n                        <dd class=\"col-7 mb-0\">\n                            ");
#nullable restore
#line (124,29)-(124,115) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                            // Delivery time follows the same rule as send time: an em dash when
                            // null, otherwise a formatted date and time.
                            Write(item.DeliveredOnUtc == null ? "—" : PersianDate.Format(item.DeliveredOnUtc, withTime: true));

#line default
#line hidden
#nullable disable

            WriteLiteral("\n                        </dd>\n                    </dl>\n                </div>\n            </div>\n\n            <div class=\"card\">\n                <div class=\"card-header\"><h5 class=\"card-title mb-0\">ارسال</h5></div>\n                <div class=\"card-body\">\n                    <dl class=\"row mb-0\">\n                        <dt class=\"col-5 text-muted small\">درگاه</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line (130,45)-(130,69) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
Write(Model.GatewayName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</dd>\n\n                        <dt class=\"col-5 text-muted small\">اولویت</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line (133,45)-(133,82) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// SmsDisplay.Label is overloaded, taking the status above and the priority here.
Write(SmsDisplay.Label(item.Priority));

#line default
#line hidden
#nullable disable

            WriteLiteral("</dd>\n\n                        <dt class=\"col-5 text-muted small\">وضعیت تحویل</dt>\n                        <dd class=\"col-7\">\n                            ");
#nullable restore
#line (136,29)-(136,74) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                            // The delivery state label always shows. The optional detail line
                            // below it needs non-whitespace text.
                            Write(SmsDisplay.Label(item.DeliveryState));

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");
#nullable restore
#line (136,76)-(139,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                            if (!string.IsNullOrWhiteSpace(Model.DeliveryDetail))
                            {
#line default
#line hidden
#nullable disable
            WriteLiteral("                                <span class=\"d-block text-muted small\">");
            Write(Model.DeliveryDetail);
            WriteLiteral("</span>\n");
#nullable restore
                            }
#line default
#line hidden
#nullable disable

            WriteLiteral("                        </dd>\n\n                        <dt class=\"col-5 text-muted small\">شناسهٔ درگاه</dt>\n                        <dd class=\"col-7\"><code dir=\"ltr\">");
#nullable restore
#line (142,57)-(142,104) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// A missing provider message id shows an em dash inside the code element.
Write(item.ProviderMessageId ?? "—");

#line default
#line hidden
#nullable disable

            WriteLiteral("</code></dd>\n\n");
#nullable restore
#line (144,28)-(147,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                        // The batch row is omitted entirely for a null, empty or whitespace batch
                        // id, rather than shown with a dash.
                        if (!string.IsNullOrWhiteSpace(Model.BatchId))
                        {
#line default
#line hidden
#nullable disable
            WriteLiteral("                            <dt class=\"col-5 text-muted small\">شناسهٔ بسته</dt>\n                            <dd class=\"col-7\"><code dir=\"ltr\">");
            Write(Model.BatchId);
            WriteLiteral("</code></dd>\n");
#nullable restore
                        }
#line default
#line hidden
#nullable disable

            WriteLiteral("\n                        <dt class=\"col-5 text-muted small\">تلاش\u200Cها</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line (149,44)-(149,101) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
// The attempt count is turned into text first and then into Persian digits, so 3 becomes the
// Persian digit three.
Write(PersianDate.ToPersianDigits(item.Attempts.ToString()));

#line default
#line hidden
#nullable disable

            WriteLiteral("</dd>\n\n                        <dt class=\"col-5 text-muted small\">هزینه</dt>\n                        <dd class=\"col-7 mb-0\">\n                            ");
#nullable restore
#line (152,29)-(152,138) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                            // N0 rounds to whole units and groups thousands using the current
                            // culture. Under comma grouping, 12500 becomes "12,500" before its
                            // digits are converted.
                            Write(item.Cost == null ? "—" : PersianDate.ToPersianDigits(item.Cost.Value.ToString("N0")));

#line default
#line hidden
#nullable disable

            WriteLiteral("\n                        </dd>\n                    </dl>\n                </div>\n            </div>\n\n");
#nullable restore
#line (157,14)-(170,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                // The card opens if any of the three is non-null, but the inner rows test the
                // strings with IsNullOrEmpty. An empty RelatedType or DedupeKey with no UserId
                // therefore produces a card with no rows.
                if (Model.UserId != null || Model.RelatedType != null || Model.DedupeKey != null)
                {
#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"card\">\n                    <div class=\"card-header\"><h5 class=\"card-title mb-0\">ارتباط\u200Cها</h5></div>\n                    <div class=\"card-body\">\n                        <dl class=\"row mb-0\">\n");
#nullable restore
#line (162,30)-(167,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                                // The pattern binds a non-null UserId. The link text falls back to
                                // the raw id when no display name is available.
                                if (Model.UserId is { } userId)
                                {
#line default
#line hidden
#nullable disable
            WriteLiteral("                                <dt class=\"col-5 text-muted small\">کاربر</dt>\n                                <dd class=\"col-7\">\n                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "edd82a8fbe8ed57fcdd0f6fbd4c9668ba4e893876a79f262aaa87719440569db29640", async() => {
                Write(Model.UserDisplayName ?? userId.ToString());
            }
            );
            __Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper = CreateTagHelper<global::Zenvavel.Framework.Web.Ui.SiteLocalUrlTagHelper>();
            __tagHelperExecutionContext.Add(__Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "href", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // The href is "/admin/users/" followed by the encoded id, so id 42 gives
            // "/admin/users/42".
            AddHtmlAttributeValue("", 9085, "/admin/users/", 9085, 13, true);
            AddHtmlAttributeValue("", 9098, userId, 9098, 7, false);
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            // This link gets no static class attribute, unlike the template link, so only href is
            // set on it.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                                </dd>\n");
#nullable restore
                                }
#line default
#line hidden
#nullable disable
#nullable restore
#line (167,32)-(173,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                                // RelatedType and RelatedId are printed together with a slash
                                // between them. Only RelatedType decides whether the row appears.
                                if (!string.IsNullOrEmpty(Model.RelatedType))
                                {
#line default
#line hidden
#nullable disable
            WriteLiteral("                                <dt class=\"col-5 text-muted small\">مربوط به</dt>\n                                <dd class=\"col-7\">\n                                    <code dir=\"ltr\">");
            Write(Model.RelatedType);
            WriteLiteral(" / ");
            Write(Model.RelatedId);
            WriteLiteral("</code>\n                                </dd>\n");
#nullable restore
                                }
#line default
#line hidden
#nullable disable
#nullable restore
#line (173,32)-(177,1) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                                // The dedupe key row is the last in its list and carries mb-0 so
                                // the list ends without extra spacing.
                                if (!string.IsNullOrEmpty(Model.DedupeKey))
                                {
#line default
#line hidden
#nullable disable
            WriteLiteral("                                <dt class=\"col-5 text-muted small\">کلید یکتایی</dt>\n                                <dd class=\"col-7 mb-0\"><code dir=\"ltr\">");
            Write(Model.DedupeKey);
            WriteLiteral("</code></dd>\n");
#nullable restore
                                }
#line default
#line hidden
#nullable disable

            WriteLiteral("                        </dl>\n                    </div>\n                </div>\n");
#nullable restore
#line (181,18)-(182,2) "src/Features/Sms/Views/SmsHistory/Details.cshtml"
                }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </div>\n    </div>\n</div>\n\n");
            // The Scripts section is only defined here. Its content is emitted where the layout
            // renders that section, and MVC raises an error if a defined section is never
            // rendered.
            DefineSection("Scripts", async() => {
                WriteLiteral("\n    ");
                // The script element has empty child content, so anything it outputs comes from
                // the asset tag helper.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "edd82a8fbe8ed57fcdd0f6fbd4c9668ba4e893876a79f262aaa87719440569db34528", async() => {
                }
                );
                __Zenvavel_Framework_Web_Assets_AssetTagHelper = CreateTagHelper<global::Zenvavel.Framework.Web.Assets.AssetTagHelper>();
                __tagHelperExecutionContext.Add(__Zenvavel_Framework_Web_Assets_AssetTagHelper);
                // The asset name comes from the static attribute below, so the script reference is
                // fixed at "platform:js/zenvavel-sms.js" for every request.
                __Zenvavel_Framework_Web_Assets_AssetTagHelper.Asset = (string)__tagHelperAttribute_1.Value;
                // Registering the attribute on the context as well keeps it in the helper's
                // attribute list alongside the bound Asset property.
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are set by the page activator before ExecuteAsync runs. default!
        /// only silences nullable warnings until then.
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
        /// <summary>
        /// Html is typed to the page model. The only call in this view is AntiForgeryToken.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Zenvavel.Platform.Features.Sms.Models.SmsMessageDetail> Html { get; private set; } = default!;
        /// <summary>
        /// One field is shared by every tag helper block in the page. Begin and End swap it, so
        /// blocks must stay strictly nested.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner instance per page executes the helpers of every block in turn.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is created on first use and wired to the page's writing-scope methods,
        /// so child content is captured into a buffer instead of going straight to the output.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// The helper fields are reassigned for each block that uses them and hold only the most
        /// recent instance.
        /// </summary>
        private global::Zenvavel.Framework.Web.Ui.SiteLocalUrlTagHelper __Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper;
        private global::Zenvavel.Framework.Web.Assets.AssetTagHelper __Zenvavel_Framework_Web_Assets_AssetTagHelper;
        /// <summary>
        /// The class value is an HtmlString, so it is written as-is without further encoding. Being
        /// static, it is shared by all page instances.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-sm btn-link px-0 mt-2"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Being static and read-only, the asset attribute value is the same for every request and
        /// every page instance.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asset", "platform:js/zenvavel-sms.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
