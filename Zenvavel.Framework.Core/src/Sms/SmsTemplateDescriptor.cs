namespace Zenvavel.Framework.Core.Sms;

/// <summary>A message the site can send, as declared in code: its code, texts and parameters.</summary>
public sealed record SmsTemplateDescriptor
{
    public required string Code { get; init; }

    public required string Title { get; init; }

    public string Description { get; init; } = string.Empty;

    public required string Category { get; init; }

    public IReadOnlyList<SmsTemplateParameter> Parameters { get; init; } = [];

    public SmsPriority Priority { get; init; } = SmsPriority.Normal;

    /// <summary>The text with <c>{name}</c> placeholders, for previews.</summary>
    public string? SampleText { get; init; }

    /// <summary>Who declared it, e.g. "Platform".</summary>
    public required string Source { get; init; }
}

/// <summary>One declared template parameter.</summary>
public sealed record SmsTemplateParameter(string Name, string Label)
{
    public string? Sample { get; init; }

    public bool Required { get; init; } = true;

    public int MaxLength { get; init; } = 200;

    public string? Help { get; init; }
}
