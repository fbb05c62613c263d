namespace Zenvavel.Framework.Core.Sms;

/// <summary>
/// Marks an interface as an SMS catalog: each method is one message, implemented by the framework.
/// </summary>
[AttributeUsage(AttributeTargets.Interface, Inherited = false)]
public sealed class SmsCatalogAttribute : Attribute
{
    /// <summary>Who declares the messages, shown in admin ("Platform" when unset).</summary>
    public string? Source { get; set; }

    /// <summary>The admin category of messages that name none.</summary>
    public string? Category { get; set; }
}

/// <summary>The template a catalog method sends.</summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class SmsTemplateAttribute(string code) : Attribute
{
    public string Code { get; } = code;

    public string? Title { get; set; }

    public string? Description { get; set; }

    public string? Category { get; set; }

    /// <summary>The message text with <c>{name}</c> placeholders, for previews.</summary>
    public string? SampleText { get; set; }
}

/// <summary>The priority a catalog method sends with.</summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class SmsPriorityAttribute(SmsPriority priority) : Attribute
{
    public SmsPriority Priority { get; } = priority;
}

/// <summary>Declares a catalog method's parameter as a template parameter.</summary>
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
public sealed class SmsParameterAttribute(string? name = null) : Attribute
{
    /// <summary>The template token; the parameter's own name when unset.</summary>
    public string? Name { get; } = name;

    public string? Label { get; set; }

    public string? Sample { get; set; }

    public bool Required { get; set; } = true;

    public int MaxLength { get; set; } = 200;
}

/// <summary>The catalog method's parameter that holds the recipient's number.</summary>
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
public sealed class SmsToAttribute : Attribute;

/// <summary>The catalog method's Guid parameter naming the user whose number is used.</summary>
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
public sealed class SmsUserAttribute : Attribute;

/// <summary>A catalog method's parameter that is neither recipient nor template value.</summary>
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
public sealed class SmsIgnoreAttribute : Attribute;
