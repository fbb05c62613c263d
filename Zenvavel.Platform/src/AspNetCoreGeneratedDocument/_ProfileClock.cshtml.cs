/*
 * Renders a fixed analogue clock face and three labelled date slots as one block of static HTML.
 * Nothing is read from a model, view data or the injected services, so every render yields
 * identical markup. The outer div carries role="timer" and an aria-label. The dial is aria-hidden,
 * so assistive technology skips the decorative face and reads only the date rows. Any live
 * behaviour has to come from script or styling keyed to the class names and data attributes
 * written here.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Shared__ProfileClock), @"mvc.1.0.view", @"/Views/Shared/_ProfileClock.cshtml")]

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
    /// <summary>
    /// The identifier metadata ties this class to the /Views/Shared/_ProfileClock.cshtml path.
    /// CreateNewOnMetadataUpdate tells hot reload to swap in a new type rather than patch this one.
    /// The page model is dynamic, so no model type constrains whoever renders this partial.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_ProfileClock.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__ProfileClock : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Nothing here computes the time or the dates. The hands carry no angle and each time
        /// element holds fixed Persian placeholder text, so the data-zenvavel-clock and
        /// data-zenvavel-date attributes are the only hooks for filling them in.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The three concatenated string pieces form a single literal written in one call. The
            // twelve numerals run clockwise from twelve in Persian digits, and only twelve, three,
            // six and nine carry is-cardinal, so styling can pick out those four. Each hand has
            // its own is-hour, is-minute or is-second class so it can be targeted separately. The
            // pin and glass spans follow the hands inside the face.
            WriteLiteral("<div class=\"zenvavel-profile-clock\" data-zenvavel-clock role=\"timer\" aria-label=\"ساعت و تاریخ محلی\">\r\n    <div class=\"zenvavel-profile-clock-dial\" aria-hidden=\"true\">\r\n        <div class=\"zenvavel-profile-clock-face\">\r\n            <span class=\"zenvavel-clock-number is-cardinal is-twelve\">۱۲</span>\r\n            <span class=\"zenvavel-clock-number is-one\">۱</span>\r\n            <span class=\"zenvavel-clock-number is-two\">۲</span>\r\n            <span class=\"zenvavel-clock-number is-cardinal is-three\">۳</span>\r\n            <span class=\"zenvavel-clock-number is-four\">۴</span>\r\n            <span class=\"zenvavel-clock-number is-five\">۵</span>\r\n            <span class=\"zenvavel-clock-number is-cardinal is-six\">۶</span>\r\n            <span class=\"zenvavel-clock-number is-seven\">۷</span>\r\n            <span class=\"zenvavel-clock-number is-eight\">۸</span>\r\n            <span class=\"zenvavel-clock-number is-cardinal is-nine\">۹</span>\r\n      " +
"      <span class=\"zenvavel-clock-number is-ten\">۱۰</span>\r\n            <span class=\"zenvavel-clock-number is-eleven\">۱۱</span>\r\n            <span class=\"zenvavel-clock-signature\">P</span>\r\n            <span class=\"zenvavel-clock-hand is-hour\"></span>\r\n            <span class=\"zenvavel-clock-hand is-minute\"></span>\r\n            <span class=\"zenvavel-clock-hand is-second\"></span>\r\n            <span class=\"zenvavel-clock-pin\"></span>\r\n            <span class=\"zenvavel-clock-glass\"></span>\r\n        </div>\r\n    </div>\r\n    <div class=\"zenvavel-profile-clock-dates\">\r\n        <div class=\"zenvavel-profile-date is-persian\">\r\n            <span>شمسی</span>\r\n            <time data-zenvavel-date=\"persian\">تاریخ امروز</time>\r\n        </div>\r\n        <div class=\"zenvavel-profile-date\">\r\n            <span>میلادی</span>\r\n            <time data-zenvavel-date=\"gregorian\">تاریخ میلادی</time>\r\n        </div>\r\n        <div class=\"zenvavel-profile-date\">\r\n            <span>قمری</span" +
">\r\n            <time data-zenvavel-date=\"islamic\">تاریخ قمری</time>\r\n        </div>\r\n    </div>\r\n</div>\r\n");
        }
        #pragma warning restore 1998

        /// <summary>
        /// RazorInject properties are assigned by the view activator from the request's services
        /// before ExecuteAsync runs. The default! initialiser only silences nullable warnings and
        /// supplies no value.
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
        /// Html's type argument matches the page's dynamic model. If the page model type changes,
        /// this property's type argument follows it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
