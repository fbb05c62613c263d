using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Globalization;

namespace Zenvavel.Framework.Web.Mvc;

/// <summary>
/// Binds HTML form inputs whose value is a Jalali calendar date into
/// <see cref="DateOnly"/>/<see cref="DateTime"/>/<see cref="DateTimeOffset"/>, so the view model keeps
/// seeing ordinary Gregorian values. A value the Jalali parser doesn't accept falls back to the
/// standard simple-type binding.
/// </summary>
internal sealed class JalaliDateModelBinder : IModelBinder
{
    private readonly Type _underlyingType;
    private readonly bool _isNullable;
    private readonly SimpleTypeModelBinder _fallback;

    public JalaliDateModelBinder(Type modelType, ILoggerFactory loggerFactory)
    {
        _underlyingType = Nullable.GetUnderlyingType(modelType) ?? modelType;
        // Reference types count as nullable too, so blank input binds null for them rather than
        // failing.
        _isNullable = Nullable.GetUnderlyingType(modelType) is not null || !modelType.IsValueType;
        _fallback = new SimpleTypeModelBinder(modelType, loggerFactory);
    }

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        var result = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
        // No submitted value at all goes to the standard binder so its missing-value handling
        // applies unchanged.
        if (result == ValueProviderResult.None)
        {
            return _fallback.BindModelAsync(bindingContext);
        }

        var text = result.FirstValue;
        if (string.IsNullOrWhiteSpace(text))
        {
            if (!_isNullable)
            {
                // A blank value for a non-nullable date is left to the standard binder, which
                // records the required-value error.
                return _fallback.BindModelAsync(bindingContext);
            }

            // Recording the raw value lets a redisplayed form show what the user typed.
            bindingContext.ModelState.SetModelValue(bindingContext.ModelName, result);
            bindingContext.Result = ModelBindingResult.Success(null);
            return Task.CompletedTask;
        }

        if (!TryConvert(text, out var model))
        {
            // Not a Jalali date after all (eg. a Gregorian input, or an unparseable value):
            // defer to the standard simple-type binder so Gregorian still works.
            return _fallback.BindModelAsync(bindingContext);
        }

        bindingContext.ModelState.SetModelValue(bindingContext.ModelName, result);
        bindingContext.Result = ModelBindingResult.Success(model);
        return Task.CompletedTask;
    }

    private bool TryConvert(string text, out object? model)
    {
        model = null;

        if (_underlyingType == typeof(DateOnly))
        {
            if (!PersianDate.TryParseDate(text, out DateOnly date))
            {
                return false;
            }

            model = date;
            return true;
        }

        if (_underlyingType == typeof(DateTimeOffset))
        {
            if (!PersianDate.TryParseDateTime(text, out DateTimeOffset dateTimeOffset))
            {
                return false;
            }

            model = dateTimeOffset;
            return true;
        }

        // Reached for DateTime only; the provider admits no other type.
        if (!PersianDate.TryParseDateTime(text, out DateTimeOffset dateTime))
        {
            return false;
        }

        // A DateTime model receives the parsed instant converted to the server's local time.
        model = dateTime.ToLocalTime().DateTime;
        return true;
    }
}

/// <summary>
/// Creates a <see cref="JalaliDateModelBinder"/> for every <see cref="DateTime"/>/<see cref="DateTimeOffset"/>
/// /<see cref="DateOnly"/> model (and their nullable forms) bound during MVC model binding.
/// </summary>
internal sealed class JalaliDateModelBinderProvider : IModelBinderProvider
{
    public IModelBinder? GetBinder(ModelBinderProviderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Type modelType = context.Metadata.ModelType;
        Type underlying = Nullable.GetUnderlyingType(modelType) ?? modelType;
        if (underlying != typeof(DateOnly) && underlying != typeof(DateTime) && underlying != typeof(DateTimeOffset))
        {
            return null;
        }

        var loggerFactory = (ILoggerFactory?)context.Services.GetService(typeof(ILoggerFactory));
        // The factory may be absent from services; it is passed on regardless.
        return new JalaliDateModelBinder(modelType, loggerFactory!);
    }
}
