/*
 * An end-to-end test of the SMS details page: a critical message is queued through ISmsService,
 * the signed-in browser checks that the page offers cancel and resend, and then both actions are
 * posted against that page. After the HTTP calls, the stored rows are read in a fresh scope to
 * check what cancel and resend changed.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Tests.Jobs;

public sealed class SmsHistoryJobTests
{
    [Fact]
    public async Task A_sender_cancels_a_queued_message_from_its_details_page_and_resends_it()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("sender", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("sender");

        Guid id;
        await using (var scope = platform.Scope())
        {
            var queued = await scope.ServiceProvider.GetRequiredService<ISmsService>().SendAsync(
                new SmsSendRequest { Recipients = ["09121234567"], Text = "hello", Priority = SmsPriority.Critical });
            // One recipient gives one message id; Single fails the test if the send produced none
            // or several.
            id = queued.Value.MessageIds.Single();
        }

        var page = $"/admin/sms/history/{id}";
        var details = await browser.GetStringAsync(page);
        Assert.Contains("data-sms-cancel", details);
        Assert.Contains("data-sms-resend", details);

        // As zenvavel-sms.js posts: the page's address plus the action, the token in a header.
        async Task<JsonElement> PostAsync(string action)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{page}/{action}");
            request.Headers.Add("RequestVerificationToken", await browser.TokenAsync(page));
            using var answer = await browser.Client.SendAsync(request);
            return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
        }

        Assert.True((await PostAsync("cancel")).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("data-sms-cancel", await browser.GetStringAsync(page));
        // Cancelling a message that is already canceled reports failure.
        Assert.False((await PostAsync("cancel")).GetProperty("success").GetBoolean());
        // The history list is HTML-decoded so its status cell can be compared as plain text.
        Assert.Contains("<td>لغوشده</td>", WebUtility.HtmlDecode(await browser.GetStringAsync("/admin/sms/history")));

        var resent = await PostAsync("resend");
        Assert.True(resent.GetProperty("success").GetBoolean());

        await using (var scope = platform.Scope())
        {
            var rows = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<SmsMessage>().AsNoTracking().ToListAsync();
            // Resend adds a new row and leaves the canceled one alone, so the table now holds
            // exactly two rows and the copy is the one with the other id.
            var copy = rows.Single(row => row.Id != id);
            Assert.Equal(SmsMessageStatus.Canceled, rows.Single(row => row.Id == id).Status);
            // The copy keeps the text and priority and starts as Pending; the recipient is stored
            // normalized, so 09121234567 becomes +989121234567.
            Assert.Equal(("+989121234567", "hello", SmsMessageStatus.Pending, SmsPriority.Critical), (copy.Recipient, copy.Text, copy.Status, copy.Priority));
            // The resend answer points the page to the new copy's details page.
            Assert.Equal($"/admin/sms/history/{copy.Id}", resent.GetProperty("data").GetProperty("redirectUrl").GetString());
        }
    }
}
