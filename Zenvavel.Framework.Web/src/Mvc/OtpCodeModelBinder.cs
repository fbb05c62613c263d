using Microsoft.AspNetCore.Mvc.ModelBinding;
using Zenvavel.Framework.Core.Globalization;

namespace Zenvavel.Framework.Web.Mvc;

/// <summary>
/// Binds a one-time-password input that may arrive as several same-named inputs instead of a
/// single <c>string</c> back into one value.
/// </summary>
/// <remarks>
/// Each part is trimmed, the parts are joined in order and their digits are converted to ASCII.
/// An empty result binds as <c>null</c>.
/// </remarks>
public sealed class OtpCodeModelBinder : IModelBinder
{
    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        ValueProviderResult result = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
        // A missing field leaves Result unset, so the model keeps its default and no ModelState
        // entry is added.
        if (result == ValueProviderResult.None)
        {
            return Task.CompletedTask;
        }

        // Parts are joined with no separator in submission order; null parts add nothing.
        string combined = string.Concat(result.Values.Select(value => value?.Trim()));
        // Lets Persian or Arabic-Indic digits typed on phone keyboards bind as ASCII digits.
        combined = PersianDate.ToAsciiDigits(combined);
        bindingContext.ModelState.SetModelValue(bindingContext.ModelName, combined, combined);
        // All-blank parts bind null so a Required attribute can flag the empty code.
        bindingContext.Result = ModelBindingResult.Success(combined.Length == 0 ? null : combined);
        return Task.CompletedTask;
    }
}
