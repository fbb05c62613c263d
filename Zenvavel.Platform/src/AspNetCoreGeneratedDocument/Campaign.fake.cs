/*
 * Renders the admin detail page for one SMS campaign from a SmsCampaignListItem model. It sets the
 * page title and breadcrumb, writes an anti-forgery token, and emits a container whose data
 * attributes carry the campaign id and running flag. A progress bar and pending, sent, delivered
 * and failed counters start as placeholders (zero percent and dashes); only the total is filled
 * in, and nothing in this view updates them after rendering. Tag-helper elements run one at a time
 * through a shared execution context and scope manager, each Begin paired with an End before the
 * next starts, and a side card lists details with optional rows omitted when their values are
 * absent.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Features_Sms_Views_SmsSend_Campaign), @"mvc.1.0.view", @"/Features/Sms/Views/SmsSend/Campaign.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    /// <summary>
    /// A Razor page whose Model is a single SmsCampaignListItem; every Model member read below
    /// assumes that item is non-null.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Features/Sms/Views/SmsSend/Campaign.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Features_Sms_Views_SmsSend_Campaign : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Zenvavel.Platform.Features.Sms.Models.SmsCampaignListItem>
    {
        /// <summary>
        /// Static and readonly, so one instance of this class attribute is shared by every render;
        /// it is added to the message-history link after its href is built.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-sm btn-soft-secondary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the asset key for the Scripts section; its Value is read back as the
        /// AssetTagHelper's Asset and the attribute itself is then registered on the script
        /// element.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asset", "platform:js/zenvavel-sms-campaign.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Current tag-helper context, replaced by each scopeManager.Begin and restored by End, so
        /// any code between a Begin and its End must use this field and not a saved copy.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Receives the rendered text of a tag-helper attribute (here "sms.send") between
        /// BeginWriteTagHelperAttribute and EndWriteTagHelperAttribute before it is assigned to the
        /// helper property.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Created lazily by the property below on first use and then reused for every tag-helper
        /// element in this render.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Binds the scope manager to this page's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope, so a tag helper's child content is captured into a buffer
        /// instead of going straight to the response.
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
        /// Tag-helper instances; each is reassigned through CreateTagHelper when its element
        /// starts, so a field holds the helper for the most recent such element.
        /// </summary>
        private global::Zenvavel.Framework.Web.Ui.SiteLocalUrlTagHelper __Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper;
        private global::Zenvavel.Framework.Web.Security.PermissionTagHelper __Zenvavel_Framework_Web_Security_PermissionTagHelper;
        private global::Zenvavel.Framework.Web.Assets.AssetTagHelper __Zenvavel_Framework_Web_Assets_AssetTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom in one pass. DefineSection at the end only registers the
        /// Scripts block; it appears wherever the layout renders that section, not at that position
        /// in this body.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Reading Model.Name here throws if Model is null, before any markup is written.
            ViewData["Title"] = Model.Name;
            ViewData["Zenvavel.Breadcrumb"] = new Zenvavel.Framework.Web.Ui.BreadcrumbItem[] {
    new("داشبورد", "/admin"),
    new("پیامک", "/admin/sms"),
    new("کمپین\u200Cها", "/admin/sms/campaigns"),
    new(Model.Name, null),
};
            WriteLiteral("\n");
            // The token's hidden field is written before the campaign container, not inside it.
            Write(Html.AntiForgeryToken());
            WriteLiteral("\n\n<div id=\"sms-campaign\" data-campaign-id=\"");
            Write(Model.Id);
            WriteLiteral("\" data-running=\"");
            // bool.ToString returns "True" or "False"; lowercasing gives "true" or "false" for
            // data-running.
            Write(Model.IsRunning.ToString().ToLowerInvariant());
            WriteLiteral("\">\n    <div class=\"row\">\n        <div class=\"col-lg-8\">\n            <div class=\"card\">\n                <div class=\"card-header d-flex flex-wrap justify-content-between align-items-center gap-2\">\n                    <h5 class=\"card-title mb-0\">\n                        ");
            Write(Model.Name);
            WriteLiteral("\n                        <span");
            // Builds the badge class from six parts as "badge bg-{tone}-subtle text-{tone}"; for
            // example, if Tone returned "success" the result would be "badge bg-success-subtle
            // text-success".
            BeginWriteAttribute("class", " class=\"", 891, "\"", 981, 6);
            WriteAttributeValue("", 899, "badge", 899, 5, true);
            WriteAttributeValue(" ", 904, "bg-", 905, 4, true);
#nullable restore
#line 38 "Features/Sms/Views/SmsSend/Campaign.cshtml"
// Tone is evaluated separately for each of its two uses, once for the background class and once
// for the text class.
WriteAttributeValue("", 908, Zenvavel.Platform.Features.Sms.Models.SmsDisplay.Tone(Model.Status), 908, 30, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 938, "-subtle", 938, 7, true);
            WriteAttributeValue(" ", 945, "text-", 946, 6, true);
#nullable restore
#line 38 "Features/Sms/Views/SmsSend/Campaign.cshtml"
WriteAttributeValue("", 951, Zenvavel.Platform.Features.Sms.Models.SmsDisplay.Tone(Model.Status), 951, 30, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // data-campaign-status is a valueless marker on the badge, alongside the status label
            // written next.
            WriteLiteral("\n                              data-campaign-status>\n                            ");
            Write(Zenvavel.Platform.Features.Sms.Models.SmsDisplay.Label(Model.Status));
            WriteLiteral("\n                        </span>\n                    </h5>\n                    <div class=\"d-flex gap-2\">\n                        ");
            // Starts the history link element; its fixed Persian text is captured as child content
            // and only written if the helpers leave the content unmodified.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0be20daa84d7df1353f431c6721aeb7945855516882b2b6f0a00713764930fe09091", async() => {
                WriteLiteral("پیام\u200Cهای این کمپین");
            }
            );
            // SiteLocalUrlTagHelper is attached before the href parts are added, so it runs with
            // the finished href in the context.
            __Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper = CreateTagHelper<global::Zenvavel.Framework.Web.Ui.SiteLocalUrlTagHelper>();
            __tagHelperExecutionContext.Add(__Zenvavel_Framework_Web_Ui_SiteLocalUrlTagHelper);
            BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "href", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // The link filters message history by this campaign's template code, not by campaign
            // id, and leaves search empty. The "&amp;" is the encoded form of the query separator
            // in the attribute.
            AddHtmlAttributeValue("", 1233, "/admin/sms/history?search=&amp;template=", 1233, 40, true);
#nullable restore
#line 53 "Features/Sms/Views/SmsSend/Campaign.cshtml"
// TemplateCode is appended directly after "template=" and becomes the filter value in the link.
AddHtmlAttributeValue("", 1273, Model.TemplateCode, 1273, 19, false);

#line default
#line hidden
#nullable disable
            EndAddHtmlAttributeValues(__tagHelperExecutionContext);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Runs every helper on the element. If none changed the content, SetOutputContentAsync
            // renders the captured child content; the output is then written and End restores the
            // outer context. The same sequence repeats for the permission and script elements.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End must follow each Begin; skipping it would leave later elements running against
            // this link's context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n                        ");
            // Wraps the cancel button in a permission element whose helper receives "sms.send" as
            // Required; the button markup is its child content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("permission", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0be20daa84d7df1353f431c6721aeb7945855516882b2b6f0a00713764930fe010804", async() => {
                WriteLiteral("\n                            <button type=\"button\"");
                BeginWriteAttribute("class", " class=\"", 1500, "\"", 1571, 4);
                WriteAttributeValue("", 1508, "btn", 1508, 3, true);
                WriteAttributeValue(" ", 1511, "btn-sm", 1512, 7, true);
                WriteAttributeValue(" ", 1518, "btn-soft-danger", 1519, 16, true);
#nullable restore
#line 60 "Features/Sms/Views/SmsSend/Campaign.cshtml"
// When running, the conditional is null and adds no class part, giving "btn btn-sm
// btn-soft-danger"; otherwise "d-none" is appended and the button renders hidden but still present
// in the markup.
WriteAttributeValue(" ", 1534, Model.IsRunning ? null : "d-none", 1535, 36, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("\n                                    data-campaign-cancel>\n                                <i class=\"bi bi-slash-circle\"></i> توقف\n                            </button>\n                        ");
            }
            );
            __Zenvavel_Framework_Web_Security_PermissionTagHelper = CreateTagHelper<global::Zenvavel.Framework.Web.Security.PermissionTagHelper>();
            __tagHelperExecutionContext.Add(__Zenvavel_Framework_Web_Security_PermissionTagHelper);
            // The literal is rendered into a capture scope instead of the response, and the
            // captured string becomes Required.
            BeginWriteTagHelperAttribute();
            WriteLiteral("sms.send");
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Zenvavel_Framework_Web_Security_PermissionTagHelper.Required = __tagHelperStringValueBuffer;
            // Also records required="sms.send" among the element's attributes, alongside setting
            // the helper property.
            __tagHelperExecutionContext.AddTagHelperAttribute("required", __Zenvavel_Framework_Web_Security_PermissionTagHelper.Required, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The bar starts at width 0% with a Persian zero-percent label; the data-campaign-bar
            // marker and the data-stat counters below are hooks carrying no live values at render
            // time.
            WriteLiteral("\n                    </div>\n                </div>\n                <div class=\"card-body\">\n                    <div class=\"progress mb-3\" style=\"height: 1.5rem;\">\n                        <div class=\"progress-bar progress-bar-striped\" role=\"progressbar\"\n                             data-campaign-bar style=\"width: 0%;\">۰٪</div>\n                    </div>\n\n                    <div class=\"row text-center g-2\">\n                        <div class=\"col\">\n                            <div class=\"border rounded py-2\">\n                                <div class=\"text-muted small\">کل</div>\n                                <div class=\"fs-5\" data-stat=\"total\">\n                                    ");
#nullable restore
#line 87 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                                // Only the total is filled at render: "N0" adds the current
                                // culture's group separators with no decimals (12345 becomes
                                // "12,345" under an English culture), then the digits are
                                // converted to Persian digits.
                                Write(Zenvavel.Framework.Core.Globalization.PersianDate.ToPersianDigits(Model.TotalRecipients.ToString("N0")));

#line default
#line hidden
#nullable disable
            // Pending, sent, delivered and failed all start as a dash; this literal and the next
            // form one continuous block of markup.
            WriteLiteral("\n                                </div>\n                            </div>\n                        </div>\n                        <div class=\"col\">\n                            <div class=\"border rounded py-2\">\n                                <div class=\"text-muted small\">در انتظار</div>\n                                <div class=\"fs-5 text-info\" data-stat=\"pending\">—</div>\n                            </div>\n                        </div>\n                        <div class=\"col\">\n                            <div class=\"border rounded py-2\">\n                                <div class=\"text-muted small\">ارسال\u200Cشده</div>\n                                <div class=\"fs-5 text-primary\" data-stat=\"sent\">—</div>\n                            </div>\n                        </div>\n                        <div class=\"col\">\n                            <div class=\"border rounded py-2\">\n                                <div class=\"text-muted small\">تحویل\u200Cشده</div>\n                                <div class=\"fs-5 text-success\" data-stat=\"delivered\">—</div>\n  ");
            WriteLiteral("                          </div>\n                        </div>\n                        <div class=\"col\">\n                            <div class=\"border rounded py-2\">\n                                <div class=\"text-muted small\">ناموفق</div>\n                                <div class=\"fs-5 text-danger\" data-stat=\"failed\">—</div>\n                            </div>\n                        </div>\n                    </div>\n\n");
#nullable restore
#line 121 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                     // The alert appears only when ErrorMessage is non-null and has a
                     // non-whitespace character; an empty or blank message writes nothing.
                     if (!string.IsNullOrWhiteSpace(Model.ErrorMessage))
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div class=\"alert alert-danger mt-3 mb-0\">");
#nullable restore
#line 123 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                                                             // Write HTML-encodes the message, so markup in
                                                             // ErrorMessage is shown as text.
                                                             Write(Model.ErrorMessage);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 124 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // Starts the details card in the right-hand column; each row is a dt label with its dd
            // value.
            WriteLiteral("                </div>\n            </div>\n        </div>\n\n        <div class=\"col-lg-4\">\n            <div class=\"card\">\n                <div class=\"card-header\"><h5 class=\"card-title mb-0\">مشخصات</h5></div>\n                <div class=\"card-body\">\n                    <dl class=\"row mb-0\">\n                        <dt class=\"col-5 text-muted small\">نوع ارسال</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line 133 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                                     Write(Zenvavel.Platform.Features.Sms.Models.SmsDisplay.Label(Model.Mode));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\n\n                        <dt class=\"col-5 text-muted small\">پیام</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line 136 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                                     // Falls back in order: template title, then template code,
                                     // then the Persian free-text label. For example, a null title
                                     // with code "welcome" shows "welcome".
                                     Write(Model.TemplateTitle ?? Model.TemplateCode ?? "متن آزاد");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\n\n                        <dt class=\"col-5 text-muted small\">گیرندگان</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line 139 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                                     // A null audience summary shows a dash; an empty string is
                                     // written as is.
                                     Write(Model.AudienceSummary ?? "—");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\n\n");
#nullable restore
#line 141 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                         // The rejected row is written only for counts above zero, so zero or a
                         // negative count hides it entirely.
                         if (Model.RejectedCount > 0)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <dt class=\"col-5 text-muted small\">کنارگذاشته</dt>\n                            <dd class=\"col-7\">\n                                ");
#nullable restore
#line 144 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                           // Formatted the same way as the total: culture group separators, then
                           // Persian digits.
                           Write(Zenvavel.Framework.Core.Globalization.PersianDate.ToPersianDigits(Model.RejectedCount.ToString("N0")));

#line default
#line hidden
#nullable disable
            // The small caption under the count describes which recipients were set aside, as
            // duplicate, invalid or without a number.
            WriteLiteral("\n                                <span class=\"d-block text-muted small\">تکراری، نامعتبر یا بی\u200Cشماره</span>\n                            </dd>\n");
#nullable restore
#line 147 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                        <dt class=\"col-5 text-muted small\">ساخته\u200Cشده</dt>\n                        <dd class=\"col-7\">");
#nullable restore
#line 150 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                                     // Created time is always shown; it is passed in its UTC form
                                     // with the same flag used for the other dates.
                                     Write(Zenvavel.Framework.Core.Globalization.PersianDate.Format(Model.CreatedOnUtc, true));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\n\n");
#nullable restore
#line 152 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                         // The property pattern matches only a non-null ScheduledForUtc and binds
                         // the value to scheduledFor; when it is null the scheduling row is left
                         // out.
                         if (Model.ScheduledForUtc is { } scheduledFor)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <dt class=\"col-5 text-muted small\">زمان\u200Cبندی</dt>\n                            <dd class=\"col-7\">");
#nullable restore
#line 155 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                                         Write(Zenvavel.Framework.Core.Globalization.PersianDate.Format(scheduledFor, true));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\n");
#nullable restore
#line 156 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                        <dt class=\"col-5 text-muted small\">پایان</dt>\n                        <dd class=\"col-7 mb-0\">\n                            ");
#nullable restore
#line 159 "Features/Sms/Views/SmsSend/Campaign.cshtml"
                       // A null completion time shows a dash instead of calling Format; the row
                       // itself is always present, unlike the scheduling row.
                       Write(Model.CompletedOnUtc == null ? "—" : Zenvavel.Framework.Core.Globalization.PersianDate.Format(Model.CompletedOnUtc, true));

#line default
#line hidden
#nullable disable
            WriteLiteral("\n                        </dd>\n                    </dl>\n                </div>\n            </div>\n        </div>\n    </div>\n</div>\n\n");
            // The section body renders a single script element plus surrounding newlines.
            DefineSection("Scripts", async() => {
                WriteLiteral("\n    ");
                // The script tag has an empty body. Its output comes from the asset helper
                // resolving "platform:js/zenvavel-sms-campaign.js".
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0be20daa84d7df1353f431c6721aeb7945855516882b2b6f0a00713764930fe021850", async() => {
                }
                );
                // The asset helper is attached before its Asset value is set and before the runner
                // executes it.
                __Zenvavel_Framework_Web_Assets_AssetTagHelper = CreateTagHelper<global::Zenvavel.Framework.Web.Assets.AssetTagHelper>();
                __tagHelperExecutionContext.Add(__Zenvavel_Framework_Web_Assets_AssetTagHelper);
#nullable restore
#line 173 "Features/Sms/Views/SmsSend/Campaign.cshtml"
// Copies the static attribute's value into the helper; the cast requires that Value to be a
// string, which it is since it was built from a string literal.
__Zenvavel_Framework_Web_Assets_AssetTagHelper.Asset = (string)__tagHelperAttribute_1.Value;

#line default
#line hidden
#nullable disable
                // Registers the asset attribute on the script element after the helper property is
                // set.
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                // Trailing newline after the script element inside the section.
                WriteLiteral("\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected properties are assigned by the view activator before ExecuteAsync runs;
        /// default! only silences nullable warnings until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Zenvavel.Framework.Core.Localization.ITranslator T { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// The typed HTML helper used above for AntiForgeryToken.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Zenvavel.Platform.Features.Sms.Models.SmsCampaignListItem> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
