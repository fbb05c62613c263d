/*
 * Serves the admin page that reads and saves two settings objects, registration confirmation and
 * registration flow, through the settings service. GET loads both and builds the view model. POST
 * checks the chosen channel, the email body and, when confirmation is required, whether that
 * channel's sender is ready. It then saves the confirmation settings, then the flow settings, logs
 * the change and redirects. Channel readiness comes from asking each registered sender and is
 * keyed by channel key. BuildAsync is shared by both actions, so a rejected POST re-renders the
 * submitted values with the readiness already read.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Identity.Models;

namespace Zenvavel.Platform.Features.Identity.Controllers;

/// <summary>Lets an administrator choose how new users confirm their accounts and which registration flow is used.</summary>
[Area("Admin")]
[Route("admin/settings/registration")]
[RequirePermission("identity.authentication.manage")]
public sealed class RegistrationSettingsController(
    ISettingsService settings,
    IRegistrationConfirmationChannelCatalog channels,
    IEnumerable<IRegistrationConfirmationSender> senders,
    IActivityLogger activityLogger) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        // Both reads use the request's abort token. No readiness is passed to BuildAsync here, so
        // it asks the senders itself.
        var current = await settings.GetAsync<RegistrationConfirmationSettings>(HttpContext.RequestAborted).ConfigureAwait(false);
        var flow = await settings.GetAsync<RegistrationFlowSettings>(HttpContext.RequestAborted).ConfigureAwait(false);
        return View(await BuildAsync(current, flow).ConfigureAwait(false));
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(RegistrationSettingsViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var input = model.Settings;
        // An unknown channel key yields null. That adds an error, which later keeps the readiness
        // check from running.
        var channel = channels.Find(input.Channel);
        if (channel is null)
        {
            ModelState.AddModelError("Settings.Channel", "روش تأیید انتخاب‌شده معتبر نیست.");
        }

        // An empty or whitespace body is not checked. A non-empty body must contain the exact text
        // {{link}}, matched ordinally, so "{{Link}}" is rejected.
        if (!string.IsNullOrWhiteSpace(input.EmailBodyHtml) && !input.EmailBodyHtml.Contains("{{link}}", StringComparison.Ordinal))
        {
            ModelState.AddModelError("Settings.EmailBodyHtml", "متن ایمیل باید شامل نشانوند {{link}} باشد؛ بدون آن پیوند تأیید ارسال نمی‌شود.");
        }

        // Readiness is read even when validation has already failed, so every re-render below can
        // reuse it without asking the senders again.
        var readiness = await ReadAllReadinessAsync().ConfigureAwait(false);

        // Requiring confirmation through a channel that has no working sender is how users get locked out:
        // they register, confirm nothing, and can never sign in.
        if (ModelState.IsValid && input.Mode == RegistrationConfirmationMode.Required
            && readiness.GetValueOrDefault(input.Channel, RegistrationChannelReadiness.NotReady("برای این روش هیچ فرستنده‌ای ثبت نشده است.")) is { IsReady: false } state)
        {
            // channel is non-null here: a null channel already added an error, so
            // ModelState.IsValid would be false. A channel with no registered sender is absent
            // from readiness and is treated as not ready.
            ModelState.AddModelError("Settings.Mode", $"روش «{channel!.DisplayName}» هنوز آمادهٔ ارسال نیست: {state.Reason}");
        }

        if (!ModelState.IsValid)
        {
            // Re-renders with the submitted values rather than the stored ones, so the
            // administrator's edits are not lost.
            return View(await BuildAsync(input, model.Flow, readiness).ConfigureAwait(false));
        }

        // The confirmation settings are saved first. If the flow save below fails, they stay saved
        // while the page shows the error.
        var result = await settings.SaveAsync(input, HttpContext.RequestAborted).ConfigureAwait(false);
        if (result.IsFailure)
        {
            // An empty key attaches the error to the model as a whole rather than to one field.
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(await BuildAsync(input, model.Flow, readiness).ConfigureAwait(false));
        }

        var flowResult = await settings.SaveAsync(model.Flow, HttpContext.RequestAborted).ConfigureAwait(false);
        if (flowResult.IsFailure)
        {
            ModelState.AddModelError(string.Empty, flowResult.Error.Message);
            return View(await BuildAsync(input, model.Flow, readiness).ConfigureAwait(false));
        }

        // Runs only after both saves succeed. The detail string records the mode, the channel key
        // and the flow experience, separated by semicolons.
        await activityLogger.LogAsync("settings.updated", "Settings", RegistrationConfirmationSettings.SettingsKey,
            $"mode={input.Mode};channel={input.Channel};experience={model.Flow.Experience}").ConfigureAwait(false);
        // TempData survives the redirect, so the message appears on the following GET, and a
        // browser refresh does not resubmit the form.
        TempData["Success"] = "تنظیمات ثبت‌نام ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    private async Task<RegistrationSettingsViewModel> BuildAsync(
        RegistrationConfirmationSettings current,
        RegistrationFlowSettings flow,
        IReadOnlyDictionary<string, RegistrationChannelReadiness>? readiness = null)
    {
        // A null argument means the caller has no readiness yet, so it is read now.
        readiness ??= await ReadAllReadinessAsync().ConfigureAwait(false);
        return new RegistrationSettingsViewModel
        {
            Settings = current,
            Flow = flow,
            HasPublishedWorkflow = await HasPublishedSignUpWorkflowAsync().ConfigureAwait(false),
            Channels = [.. channels.All.Select(channel => new RegistrationChannelViewModel
            {
                Descriptor = channel,
                Readiness = readiness.GetValueOrDefault(channel.Key, RegistrationChannelReadiness.NotReady("برای این روش هیچ فرستنده‌ای ثبت نشده است.")),
            })],
            DefaultEmailBody = """
                <div dir="rtl" style="font-family:Tahoma,Arial,sans-serif;line-height:2;">
                  <p>{{name}} عزیز، خوش آمدید.</p>
                  <p>برای تکمیل ثبت‌نام خود در {{site}} روی پیوند زیر بزنید.</p>
                  <p><a href="{{link}}">تأیید و فعال‌سازی حساب</a></p>
                  <p>این پیوند تا {{hours}} ساعت معتبر است و فقط یک بار کار می‌کند.</p>
                  <p>اگر شما ثبت‌نام نکرده‌اید، این پیام را نادیده بگیرید؛ بدون باز کردن این پیوند هیچ حسابی فعال نمی‌شود.</p>
                </div>
                """,
        };
    }

    /// <summary>True when an active registration workflow exists; false when no workflow store is registered.</summary>
    private async Task<bool> HasPublishedSignUpWorkflowAsync()
    {
        // The workflow store is resolved optionally from request services. When none is registered
        // the page still renders, showing no published workflow.
        if (HttpContext.RequestServices.GetService(typeof(IWorkflowDefinitionStore)) is not IWorkflowDefinitionStore store)
        {
            return false;
        }

        // Looks up the active definition by the fixed key "identity.registration". Any non-null
        // result counts as published.
        var definition = await store.FindActiveAsync("identity.registration", HttpContext.RequestAborted).ConfigureAwait(false);
        return definition is not null;
    }

    private async Task<IReadOnlyDictionary<string, RegistrationChannelReadiness>> ReadAllReadinessAsync()
    {
        // Keys compare ordinally, so a sender key that differs from a catalog key only in case
        // will not match it.
        var states = new Dictionary<string, RegistrationChannelReadiness>(StringComparer.Ordinal);
        // Senders are checked one after another. If two senders share a channel key, the later
        // one's result overwrites the earlier.
        foreach (var sender in senders)
        {
            // A failing readiness check turns into a not-ready state for that channel, so one
            // broken sender does not break the page. Cancellation is excluded from the catch and
            // propagates.
            try
            {
                states[sender.ChannelKey] = await sender.CheckReadinessAsync(HttpContext.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                states[sender.ChannelKey] = RegistrationChannelReadiness.NotReady("بررسی وضعیت این روش ناموفق بود.");
            }
        }

        return states;
    }
}
