using System;
using System.Collections.Generic;

namespace Zenvavel.Platform.Features.Forms.Models;

/// <summary>
/// Normalized POST values for one form submission.
/// Checkboxes and multi-selects may legitimately post repeated names; validation
/// must consider the complete set instead of only the first posted value.
/// </summary>
public sealed class FormPostedValues
{
  /// <summary>
  /// Shared instance with no fields: All returns an empty list, First an empty string and Has false
  /// for every name.
  /// </summary>
  public static FormPostedValues Empty { get; } = new(
      new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal));

  private readonly Dictionary<string, IReadOnlyList<string>> _values;

  private FormPostedValues(
      Dictionary<string, IReadOnlyList<string>> values)
  {
    _values = values;
  }

  /// <summary>
  /// Create a typed value carrier from single-valued posted fields.
  /// </summary>
  public static FormPostedValues From(
      IReadOnlyDictionary<string, string> posted)
  {
    ArgumentNullException.ThrowIfNull(posted);
    var values = new Dictionary<string, IReadOnlyList<string>>(
        posted.Count,
        StringComparer.Ordinal);

    foreach (var (name, value) in posted)
    {
      // A later pair with the same name replaces the earlier one, so each name holds exactly one
      // value.
      values[name] = [value];
    }

    return new FormPostedValues(values);
  }

  /// <summary>
  /// Create an immutable value carrier preserving every posted value.
  /// </summary>
  public static FormPostedValues FromPairs(
      IEnumerable<KeyValuePair<string, IReadOnlyList<string>>> pairs)
  {
    ArgumentNullException.ThrowIfNull(pairs);
    var values = new Dictionary<string, IReadOnlyList<string>>(
        StringComparer.Ordinal);

    // Each name keeps the list it was given; if a name repeats, the last list wins instead of
    // being merged.
    foreach (var (name, value) in pairs)
    {
      values[name] = value;
    }

    return new FormPostedValues(values);
  }

  /// <summary>
  /// Returns every value posted for the requested field name.
  /// </summary>
  public IReadOnlyList<string> All(string name)
  {
    // An absent name yields an empty list rather than null, so callers can count or iterate
    // without a check.
    return _values.TryGetValue(name, out var value)
        ? value
        : [];
  }

  /// <summary>
  /// Returns the first posted value, or an empty string when absent.
  /// </summary>
  public string First(string name)
  {
    var values = All(name);
    // A field posted with an empty list reads the same as an absent field here; use Has to tell
    // them apart.
    return values.Count == 0 ? string.Empty : values[0];
  }

  /// <summary>
  /// Indicates whether the field name was present in the POST form.
  /// </summary>
  public bool Has(string name)
  {
    return _values.ContainsKey(name);
  }

  /// <summary>
  /// Keeps only the first value per name, so repeated checkbox or multi-select values are dropped.
  /// </summary>
  public IReadOnlyDictionary<string, string> AsSingle()
  {
    var values = new Dictionary<string, string>(
        _values.Count,
        StringComparer.Ordinal);

    foreach (var (name, value) in _values)
    {
      values[name] = value.Count == 0 ? string.Empty : value[0];
    }

    return values;
  }
}
