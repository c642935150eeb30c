using System.Globalization;
using System.Reflection;
using IXNENO.Tool.Models;
using Xunit;

namespace IXNENO.Tests.Rules;

/// <summary>Every rules test reads or swaps RuleCatalog's static user list, so none run in parallel.</summary>
[CollectionDefinition(Name)]
public sealed class RulesCollection { public const string Name = "Rules (shared user list)"; }

/// <summary>
/// A temporary user rules folder for one test; on dispose the folder is removed and the catalogue
/// gets back the very user list it held before.
/// </summary>
public abstract class UserRulesScope : IDisposable
{
    static readonly FieldInfo UserField = typeof(RuleCatalog).GetField("_user", BindingFlags.NonPublic | BindingFlags.Static)!;
    readonly object _saved = UserField.GetValue(null)!;
    protected readonly string Root = Directory.CreateTempSubdirectory("ixneno-rules-").FullName;
    protected string Dir => Path.Combine(Root, "rules");

    public void Dispose()
    {
        UserField.SetValue(null, _saved);
        Directory.Delete(Root, true);
    }

    /// <summary>Points as "(d,z) (d,z)", rounded to 3 places.</summary>
    internal static string Pts(IEnumerable<ProfilePoint> pts) => string.Join(" ", pts.Select(p =>
        string.Create(CultureInfo.InvariantCulture, $"({Math.Round(p.D, 3)},{Math.Round(p.Z, 3)})")));

    /// <summary>Step rows from "S4:1.5 L6:3 R3:0.5" (Step, sLope, Repeat; height:value).</summary>
    internal static StepProfile Profile(string spec, double offset = 0) => new(
        spec.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t =>
        {
            var hv = t[1..].Split(':');
            var kind = t[0] switch { 'S' => StepKind.Step, 'L' => StepKind.Slope, _ => StepKind.Repeat };
            return new StepRow(kind, double.Parse(hv[0], CultureInfo.InvariantCulture), double.Parse(hv[1], CultureInfo.InvariantCulture));
        }), offset);

    internal static string Spec(StepProfile p) => string.Join(" ", p.Rows.Select(r =>
        string.Create(CultureInfo.InvariantCulture, $"{"SLR"[(int)r.Kind]}{r.Height}:{r.Value}")));
}
