using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Text.Json;
using Autodesk.Revit.DB.Plumbing;
using Microsoft.Win32;
namespace Torvino.BWICExchange;

internal record StructuralLayer(int Index, double Mm, string Material)
{
    /// <summary>
    /// Index is zero-based but shown one-based, so Index 0 with 150 mm reads "Layer 1 | 150 mm |
    /// ...".
    /// </summary>
    public override string ToString() => $"Layer {Index + 1} | {Mm:0.#} mm | {Material}";
}

internal sealed class OpeningCandidate
{
    internal FamilyInstance Source; internal Wall Wall; internal XYZ Centre;
    internal double Distance; internal string Error;
}

internal sealed class WallRule
{
    internal long Id; internal WallType WallType; internal FamilySymbol Symbol;
    internal StructuralLayer Layer; internal List<StructuralLayer> Layers = new();
    internal List<OpeningCandidate> Openings = new();
    /// <summary>
    /// Allowances start at zero on every side and for the reveal.
    /// </summary>
    internal OpeningAllowances Allowances = new(0, 0, 0, 0, 0);
}

/// <summary>
/// Opening allowances in mm on each side of the source opening, and the family's separate reveal.
/// </summary>
internal record OpeningAllowances(double Left, double Right, double Top, double Bottom, double Reveal)
{
    /// <summary>
    /// Returns the final width and height, and how far the centre moves along the hand and upwards.
    /// </summary>
    internal (double Width, double Height, double Position, double Elevation) Apply(double widthMm, double heightMm) => (widthMm + Left + Right, heightMm + Top + Bottom, (Right - Left) / 2, (Top - Bottom) / 2);
    public override string ToString() => string.Join(" / ", new[] { Left, Right, Top, Bottom, Reveal }.Select(ProRules.Mm));
}

/// <summary>
/// One replacement type with its stud and channel sizes and its default family reveal, all in mm.
/// </summary>
internal record StudOption(string Name, double Stud, double Channel, double DefaultReveal);
