/*
 * Turns the text typed into a segment row's number fields into tidy invariant-culture strings, and
 * supplies the texts those fields start from. Each decimal Normalise method parses through
 * TryParseNumber, which accepts a comma as the decimal mark, and hands the text back unchanged
 * when it cannot parse, so half-typed input survives. FormatLength and IsCounterClockwise are
 * small helpers for lengths and boundary orientation.
 */
using System;
using System.Globalization;

namespace IXNENO.Tool.Models;

/// <summary>The value normalising used while a row is being edited, kept free of WPF
/// so it is testable. Text you are still typing is passed through unchanged: a tidy
/// rewrite on every keystroke would undo what you are typing.</summary>
public static class SegmentValueRules
{
    public const string DefaultDefinition = "1";
    public const string DefaultVerticalHeight = "2.50";
    public const string DefaultOffset = "0.00";
    public const string DefaultAngle = "45";
    public const string DefaultRise = "0.00";
    public const string DefaultAngle2 = "0";
    public const string DefaultMaxHeight = "10.00";

    /// <summary>A whole-number definition, clamped to 1 to 10; anything unreadable is 1.</summary>
    public static string NormaliseDefinition(string? value)
    {
        // Unlike the decimal fields, an unreadable definition falls back to the default instead of
        // being kept: "3.5", "" or null all give "1", while "12" clamps to "10" and "-4" to "1".
        if (int.TryParse((value ?? string.Empty).Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            return Math.Max(1, Math.Min(n, 10))
                .ToString(CultureInfo.InvariantCulture);
        }
        return DefaultDefinition;
    }

    public static string NormaliseVerticalHeight(string? value)
    {
        return NormaliseMetres(value);
    }

    public static string NormaliseMetres(string? value)
    {
        if (TryParseNumber(value, out var n))
        {
            // Negatives clamp to zero and two decimals are always shown: "1,5" gives "1.50" and
            // "-2" gives "0.00".
            return Math.Max(0.0, n).ToString("0.00", CultureInfo.InvariantCulture);
        }
        // A lone "-" or any other text that does not parse is returned as typed; null becomes
        // empty.
        return value ?? string.Empty;
    }

    public static string NormaliseMaxHeight(string? value)
    {
        if (TryParseNumber(value, out var n))
        {
            // A zero or negative height is replaced by the default rather than clamped to zero:
            // "0" gives "10.00" and "12.3" gives "12.30".
            return (n > 0.0 ? n : double.Parse(DefaultMaxHeight, CultureInfo.InvariantCulture))
                .ToString("0.00", CultureInfo.InvariantCulture);
        }
        return value ?? string.Empty;
    }

    public static string NormaliseAngle(string? value)
    {
        if (TryParseNumber(value, out var n))
        {
            // Clamped to 0 to 90 degrees and rounded to two places; "0.##" then drops trailing
            // zeros, so "45.00" shows as "45" and "120" as "90".
            n = Math.Max(0.0, Math.Min(90.0, n));
            n = Math.Round(n, 2, MidpointRounding.AwayFromZero);
            return n.ToString("0.##", CultureInfo.InvariantCulture);
        }
        return value ?? string.Empty;
    }

    public static bool TryParseNumber(string? text, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Commas become points before parsing, so "2,5" reads as 2.5 under any UI culture; a
        // grouped value such as "1,234.5" then holds two points and fails.
        if (!double.TryParse(text.Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        // NumberStyles.Float accepts "NaN" and "Infinity", and an overflowing text such as "1e999"
        // parses to infinity, so these are refused here to keep them out of the clamps and
        // formats.
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static string FormatLength(double metres)
    {
        return metres.ToString("0.00", CultureInfo.InvariantCulture);
    }

    // The shoelace sum of the boundary, in plan. A simple counter-clockwise boundary
    // gives a positive sum, which is good enough for deciding which side of the
    // property is the inside.
    public static bool IsCounterClockwise(double[] startX, double[] startY, double[] endX, double[] endY)
    {
        // Each entry adds its own cross product, so the four arrays must be the same length; the
        // sum is twice the signed area when the segments join end to end. Example: a unit square
        // traced (0,0), (1,0), (1,1), (0,1) sums 0 + 1 + 1 + 0 = 2, so it is counter-clockwise.
        var area = 0.0;
        for (var i = 0; i < startX.Length; i++)
        {
            area += startX[i] * endY[i] - endX[i] * startY[i];
        }

        return area > 0.0;
    }
}
