using System;
using System.Collections.Generic;

namespace AgentJobVisibility.Core;

/// <summary>
/// The words a bead's shape speaks on a frame too narrow for legend and key: a digest
/// of the state the client already holds, preferring the most concrete form that fits. A
/// <see cref="IReadOnlyList{String}"/> is the form ladder, most concrete first — the most verbose it
/// can afford, a frame falls back until one fits; the scalar functions are the most verbose of
/// each.
/// </summary>
public static class BeadWords
{
    /// <summary>How a finished bead speaks, most concrete first: <paramref name="failingStep"/>
    /// and <paramref name="retried"/> are known only to a loaded detail — the diamond names the step
    /// that ended the run, the square says a child ran again rather than that the run was ended. The
    /// checked shapes keep the general form: a problem that was retried hid a diamond of its own the
    /// day survey measured, so being retried says nothing about the run.</summary>
    public static IReadOnlyList<string> FinishedForms(Bead bead, int? failingStep = null,
        bool retried = false, IFormatProvider? culture = null)
    {
        // The ratio is empty unless the run is long and has a norm. Every branch below has a form
        // without it.
        var ratio = bead.Long && bead.Ratio > 0 ? ScheduleDescriber.Factor(bead.Ratio, culture) : "";
        switch (bead.Shape)
        {
            case BeadShape.Diamond:
                var named = failingStep is { } step ? $"failed at step {step}" : "failed";
                // At most three forms: the ratio form, the named failure, and plain "failed".
                var diamond = new List<string>(3);
                if (ratio.Length > 0)
                    diamond.Add(named + " · " + ratio + " its norm");
                diamond.Add(named);
                // Plain "failed" is added only when a step was named, so the list holds no
                // duplicate.
                if (named != "failed")
                    diamond.Add("failed");
                return diamond;
            case BeadShape.Square:
                var word = retried ? "retried" : "canceled";
                if (ratio.Length == 0)
                    return new[] { word };
                return new[] { word + " · " + ratio + " its norm", word };
            case BeadShape.Ring:
                return RunningForms(bead, culture);
        }

        var took = ScheduleDescriber.ShortDuration(TimeSpan.FromSeconds(bead.DurationSeconds));
        if (bead.Long)
            return ratio.Length > 0
                ? new[] { took + " · " + ratio + " its norm", took + " · " + ratio, ratio }
                : new[] { took + " · longer than its norm", took };
        // Small beads that are neither long nor a problem say nothing. The list is empty, so
        // callers must accept zero forms.
        if (bead.Size < BeadSize.Medium)
            return Array.Empty<string>();
        return new[] { took };
    }

    /// <summary>How a <see cref="BeadShape.Ring"/> speaks, most verbose first: the running verb
    /// with its norm, then the verb alone, then the bare time.</summary>
    public static IReadOnlyList<string> RunningForms(Bead bead, IFormatProvider? culture = null)
    {
        var took = ScheduleDescriber.ShortDuration(TimeSpan.FromSeconds(bead.DurationSeconds));
        if (!bead.HasNorm)
            return new[] { "running " + took, took };
        if (bead.Long)
        {
            // A bead can be long with no ratio when HasNorm was given as true but the median is
            // zero.
            if (bead.Ratio <= 0)
                return new[] { "running " + took + " · past its norm", "running " + took, took };
            var ratio = ScheduleDescriber.Factor(bead.Ratio, culture);
            return new[] { "running " + took + " · " + ratio + " its norm", took + " · " + ratio, ratio };
        }
        // HasNorm can be true with a zero median, and then no usual time is shown.
        if (bead.MedianSeconds <= 0)
            return new[] { "running " + took, took };
        var usually = ScheduleDescriber.ShortDuration(TimeSpan.FromSeconds(bead.MedianSeconds));
        return new[] { "running " + took + " · usually takes " + usually, "running " + took, took };
    }

    /// <summary>The ring's own reading of its window — most verbose form.</summary>
    public static string Running(Bead bead, IFormatProvider? culture = null) => RunningForms(bead, culture)[0];

    /// <summary>How far a still-running bead has got, against its usual time — the most verbose of
    /// <see cref="ProgressForms"/>.</summary>
    public static string Progress(Bead bead, IFormatProvider? culture = null) => ProgressForms(bead, culture)[0];

    /// <summary>Every form of the bead's progress, most verbose first: how far, and the same in minute
    /// figures a narrower frame may afford.</summary>
    public static IReadOnlyList<string> ProgressForms(Bead bead, IFormatProvider? culture = null)
    {
        string Make(string factor, string usual) => bead.Long
            ? bead.Ratio > 0 ? factor + " · " + ScheduleDescriber.Factor(bead.Ratio, culture)
                             : factor + " · past its norm"
            : bead.MedianSeconds > 0 ? factor + " of ~" + usual : factor;
        if (!bead.HasNorm)
            return new[] { ScheduleDescriber.ShortDuration(TimeSpan.FromSeconds(bead.DurationSeconds)) };
        var elapsed = TimeSpan.FromSeconds(bead.DurationSeconds);
        var usually = TimeSpan.FromSeconds(bead.MedianSeconds);
        var full = Make(ScheduleDescriber.ShortDuration(elapsed), ScheduleDescriber.ShortDuration(usually));
        // Minute figures floor the elapsed time and round the usual time. For example, 2m50s
        // elapsed reads "2m", and a usual 2m50s reads "~3m".
        var minutes = Make(Minutes(elapsed), Minutes(usually, true));
        // When the minute figures read the same as the full form, only one form is returned.
        return minutes == full ? new[] { full } : new[] { full, minutes };
    }

    /// <summary>The minute figure one frame's word may carry — floored, never zero: a small positive
    /// wait shows "<c>1m</c>" until it belongs to a bigger word; rounded instead (<paramref name="round"/>)
    /// for the usual time, where "~0m" would claim a bead no run takes nothing of.</summary>
    private static string Minutes(TimeSpan t, bool round = false) => t < TimeSpan.FromMinutes(1)
        ? ScheduleDescriber.Duration(t)
        : t < TimeSpan.FromHours(1)
            ? $"{(round ? Math.Max(1, (int)Math.Round(t.TotalMinutes, MidpointRounding.AwayFromZero)) : (int)t.TotalMinutes)}m"
            : ScheduleDescriber.ShortDuration(t);

    /// <summary>A visit's start, day included only when one is nearby or it was not today — the same
    /// shape the frames timestamp a selection with.</summary>
    public static string Since(DateTime start, DateTime now, IFormatProvider? culture = null)
    {
        // Days are counted by calendar date, so 23:50 yesterday against 00:10 today is one day and
        // shows the weekday. At seven days or more, the date is added because a weekday alone
        // would be ambiguous.
        var days = (now.Date - start.Date).TotalDays;
        var shown = start.ToString(start.Date == now.Date ? "HH:mm" : days >= 7 ? "ddd d MMM HH:mm" : "ddd HH:mm", culture);
        return "since " + shown;
    }

    /// <summary>Whether a bead stands for something for the day's digest — problems and the longer-than-norm,
    /// not the people.</summary>
    public static bool IsException(Bead bead) =>
        bead.Shape is BeadShape.Diamond or BeadShape.Square || bead.Long;

    /// <summary>The digest form. <paramref name="shortForm"/> names the longer-than-norm
    /// count in one word.</summary>
    public static string Exceptions(BeadCounts counts, bool shortForm = false)
    {
        var parts = new List<string>(4);
        if (counts.Failed > 0)
            parts.Add($"{counts.Failed} failed");
        if (counts.Canceled > 0)
            parts.Add($"{counts.Canceled} canceled or retried");
        if (counts.Long > 0)
            parts.Add(shortForm
                ? $"{counts.Long} long"
                : $"{counts.Long} longer than {(counts.Long == 1 ? "its" : "their")} norm");
        if (counts.Running > 0)
            parts.Add($"{counts.Running} running");
        // The parts are ordered failed, canceled, long, running. With every count at zero the text
        // is "no problems".
        return parts.Count > 0 ? string.Join(" · ", parts) : "no problems";
    }

    /// <summary>The density stamp's form: without <paramref name="withDay"/>, "peak 3 at 00:05"; for a span across
    /// more than one day, "peak 3, Thu 5 Jun 02:20".</summary>
    public static string Peak(int jobs, DateTime at, bool withDay, IFormatProvider? culture = null) =>
        jobs <= 0 ? "nothing ran"
        : withDay ? $"peak {jobs}, {at.ToString("ddd d MMM HH:mm", culture)}"
        : $"peak {jobs} at {at.ToString("HH:mm", culture)}";
}
