using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Services;

internal sealed partial class SmsService
{
    /// <summary>
    /// Holds back the numbers on the opt-out list: each is dropped from the send and reported as
    /// an <c>opted_out</c> rejection, the reason campaigns tally for the same numbers.
    /// </summary>
    private async Task<List<SmsPhoneNumber>> ApplySuppressionAsync(
        SmsSendRequest request,
        SmsSettings options,
        List<SmsPhoneNumber> numbers,
        List<SmsRejectedRecipient> rejected,
        CancellationToken cancellationToken)
    {
        var blocked = await blocklist
            .FindBlockedAsync(numbers.Select(number => number.International).ToList(), cancellationToken)
            .ConfigureAwait(false);
        if (blocked.Count == 0)
        {
            return numbers;
        }

        foreach (var number in numbers.Where(number => blocked.Contains(number.International)))
        {
            rejected.Add(new SmsRejectedRecipient(number.International, "opted_out", "این شماره دریافت پیامک را لغو کرده است."));
        }

        return numbers.Where(number => !blocked.Contains(number.International)).ToList();
    }
}
