using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Alerts;

/// <summary>The triage priority vocabulary: a small ordered set with a uniform lowercase
/// wire form (<c>low</c> / <c>normal</c> / <c>high</c> / <c>urgent</c>), and a tolerant parse that
/// falls back to <see cref="Normal"/> for anything unrecognised (a stale or hand-edited triage
/// file must never break the inbox).</summary>
public static class AlertTriagePriority
{
    /// <summary>
    /// These four constants are the only values Normalize returns, and Rank and Display switch on
    /// them, so renaming one changes the wire form stored in existing triage files.
    /// </summary>
    public const string Low = "low";
    public const string Normal = "normal";
    public const string High = "high";
    public const string Urgent = "urgent";

    /// <summary>Every recognised priority, lowest-urgency first.</summary>
    public static readonly IReadOnlyList<string> All = new[] { Low, Normal, High, Urgent };

    /// <summary>Normalises a raw priority string: returns the matching lowercase wire form for a
    /// recognised priority (case-insensitive, trims whitespace), or <see cref="Normal"/> for null,
    /// blank, or anything not in the vocabulary.</summary>
    public static string Normalize(string? raw)
    {
        // Null becomes empty, which is not in All, so it falls through to Normal; " HIGH " becomes
        // "high".
        var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
        // Rank does not normalise its input, so callers that pass a raw string should run it
        // through here first.
        return Array.IndexOf(All.ToArray(), value) >= 0 ? value : Normal;
    }

    /// <summary>Priority's urgency rank — higher means more urgent (<c>urgent</c> > <c>high</c>
    /// > <c>normal</c> > <c>low</c>). Input outside the lowercase wire form ranks as
    /// <see cref="Normal"/>'s 1.</summary>
    public static int Rank(string priority) => priority switch
    {
        Urgent => 3,
        High => 2,
        Low => 0,
        _ => 1,
    };

    /// <summary>Human-friendly title-cased display label for a priority.</summary>
    public static string Display(string priority) => Normalize(priority) switch
    {
        Urgent => "Urgent",
        High => "High",
        Low => "Low",
        _ => "Normal",
    };
}
