/*
 * Immutable records define the shapes the service exchanges: user answers, progress lines,
 * disclosure summaries and selectable options. Being records, they compare by content and expose
 * init-only properties, so a value is built once and later changed only by copying with a `with`
 * expression.
 */
using System.Collections.Generic;

namespace RenleVel.Service;

/// <summary>One user answer as seen on the wire.</summary>
public sealed record AnswerInput(
    string QuestionId,
    string? OptionId = null,
    string? FreeText = null,
    bool UseDefault = false);

/// <summary>A live progress line.</summary>
public sealed record StepEvent(string Kind, string Text);

/// <summary>
/// Bytes is a long, so sizes beyond the int range fit, while Lines stays an int.
/// </summary>
public sealed record DisclosureItem(string Path, string Kind, string Reason, long Bytes, int Lines);

/// <summary>
/// The record stores the given list references without copying them, so a caller who later mutates
/// a passed list changes what this record exposes.
/// </summary>
public sealed record DisclosureInfo(
    string Backend,
    string Model,
    string DataPolicy,
    IReadOnlyList<DisclosureItem> Items,
    IReadOnlyList<string> GarrinoMaterial,
    IReadOnlyList<string> StaysLocal,
    string Never,
    string EffectSentence);

/// <summary>
/// No check ties the nullable reason and hint fields to their flags, so any combination is
/// accepted. ShortLabel sits outside the positional list and is set with an initializer after
/// construction.
/// </summary>
public sealed record OptionInfo(
    string Id,
    string Label,
    string Description,
    bool Suggested,
    string? SuggestedReason,
    bool Enabled,
    string? DisabledReason,
    string? Badge,
    bool RequiresFreeText,
    string? TextHint)
{
    /// <summary>Optional shorter label; empty by default.</summary>
    public string ShortLabel { get; init; } = "";
}
