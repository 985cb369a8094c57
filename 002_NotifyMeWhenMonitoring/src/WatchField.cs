using System.Collections.Generic;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// A template's user-tunable parameter.
/// <para>
/// <see cref="Required"/> + <see cref="Min"/>/<see cref="Max"/> describe the constraints on
/// the value a user enters for this field.
/// </para>
/// </summary>
public sealed record WatchField(
    string Key,
    string Label,
    string Kind = "Text",               // Text | Number | Choice
    string Default = "",
    List<string>? Choices = null,       // for Choice: options, first is typical default
    string? Hint = null,                // short helper shown under the field
    bool Required = false,
    int? Min = null,                    // lower bound; null = no minimum
    int? Max = null);                   // upper bound; null = no maximum
