/*
 * Handles the length parameters used when one family stands in for another. ParamChoice names a
 * Length parameter on an instance or its type and reads or writes it. ParameterMap pairs source
 * and target choices for width, height and depth and checks that they form a usable mapping.
 * ProCatalog lists a family's Length parameters and its types, with stud, channel and allowance
 * sizes in millimetres, and PlacementFailureHandler gathers Revit error messages during a
 * transaction and asks for rollback once any appear.
 */
using Autodesk.Revit.DB;

namespace Torvino.BWICExchange;

/// <summary>
/// Records compare by value, so two choices with the same name, owner and writability are equal;
/// ParameterMap.Validate uses that equality.
/// </summary>
internal record ParamChoice(string Name, bool Type, bool Writable = true)
{
    public override string ToString() => (Type ? "Type | " : "Instance | ") + Name + (Writable ? "" : " [read-only]");

    internal Parameter Get(FamilyInstance instance)
    {
        // When Type is set, the owner is the instance's FamilySymbol; otherwise it is the instance
        // itself.
        var owner = Type ? (Element)instance.Symbol : instance;
        var matches = owner.GetParameters(Name).Where(p => p.StorageType == StorageType.Double && p.Definition.GetDataType() == SpecTypeId.Length).ToList();
        // Exactly one double-stored Length parameter must carry the name, and both none and
        // duplicates are rejected.
        if (matches.Count != 1) throw new InvalidOperationException("Missing or ambiguous mapped parameter: " + ToString());
        return matches[0];
    }

    internal double Read(FamilyInstance i)
    {
        var p = Get(i);
        // A missing, zero or negative value throws, so a returned length is positive and in
        // internal units.
        if (!p.HasValue || p.AsDouble() <= 0) throw new InvalidOperationException("Mapped source length must be positive: " + ToString());
        return p.AsDouble();
    }

    // Existing generated types may be inspected via a different seed. Their values must agree.
    internal void Set(FamilyInstance i, double value, bool allowTypeChange = true)
    {
        var p = Get(i);
        // With allowTypeChange off, a type parameter must already hold the value within 1e-7
        // internal units, because its value is shared by every instance of that type.
        if (Type && !allowTypeChange)
        {
            if (!p.HasValue || Math.Abs(p.AsDouble() - value) > 0.0000001)
                throw new InvalidOperationException("An existing generated type has conflicting mapped values. Choose a different seed or review the existing type.");
        }
        // A read-only parameter or a false return from Set is reported as not writable.
        if (p.IsReadOnly || !p.Set(value)) throw new InvalidOperationException("Mapped target is not writable: " + ToString());
    }

    internal static List<ParamChoice> Source(FamilyInstance seed)
    {
        var r = new List<ParamChoice>();
        // Instance parameters are gathered first, then those of the type.
        foreach (var type in new[] { false, true })
        {
            var owner = type ? (Element)seed.Symbol : seed;
            foreach (Parameter p in owner.Parameters)
                if (p.StorageType == StorageType.Double && p.Definition.GetDataType() == SpecTypeId.Length)
                    r.Add(new ParamChoice(p.Definition.Name, type, !p.IsReadOnly));
        }
        // Sorted by name, with the instance entry ahead of the type entry when both share a name,
        // since false orders before true.
        return r.OrderBy(x => x.Name).ThenBy(x => x.Type).ToList();
    }
}

internal sealed class ParameterMap
{
    internal ParamChoice? SourceWidth, SourceHeight, SourceDepth, TargetWidth, TargetHeight, TargetDepth;
    /// <summary>
    /// Compared as an exact string: only "Source parameter" makes Validate demand a mapped depth.
    /// </summary>
    internal string DepthPolicy = "Host wall — total thickness";

    internal void Validate()
    {
        // Width and Height are required on both sides, while depth is optional unless the policy
        // needs it.
        if (SourceWidth is null || SourceHeight is null || TargetWidth is null || TargetHeight is null) throw new InvalidOperationException("Map source and replacement Width and Height.");
        if (!TargetWidth.Writable || !TargetHeight.Writable || TargetDepth?.Writable == false) throw new InvalidOperationException("Read-only/reporting target parameters cannot be assigned.");
        // Record value equality catches the same parameter chosen for two roles.
        if (TargetWidth == TargetHeight || (TargetDepth != null && (TargetDepth == TargetWidth || TargetDepth == TargetHeight))) throw new InvalidOperationException("Width, Height and Depth must use different target parameters.");
        if (DepthPolicy == "Source parameter" && (SourceDepth is null || TargetDepth is null)) throw new InvalidOperationException("Map source and target Depth, or select a wall-thickness policy.");
    }

    /// <summary>
    /// Call Validate first, because an unset source choice fails here with a null reference.
    /// </summary>
    internal double Width(FamilyInstance source) => SourceWidth!.Read(source);
    internal double Height(FamilyInstance source) => SourceHeight!.Read(source);
}

internal sealed class PlacementFailureHandler : IFailuresPreprocessor
{
    /// <summary>
    /// Errors accumulate over every call, so once an error has been seen, each later call also asks
    /// for rollback.
    /// </summary>
    internal readonly List<string> Errors = new();

    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        foreach (var failure in accessor.GetFailureMessages())
            if (failure.GetSeverity() == FailureSeverity.Error)
                Errors.Add(failure.GetDescriptionText());
        // Warnings are left to Revit; only error-severity messages are recorded and lead to
        // ProceedWithRollBack.
        return Errors.Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }
}

internal sealed class ProCatalog
{
    internal Autodesk.Revit.DB.Family Family = null!;
    internal List<ParamChoice> Parameters = new();
    internal List<StudOption> Types = new();

    internal static ProCatalog Read(Document doc, Autodesk.Revit.DB.Family family)
    {
        if (family.FamilyPlacementType != FamilyPlacementType.OneLevelBasedHosted)
            throw new InvalidOperationException("Choose a compatible wall-hosted family. Face-based and unhosted families require a different placement contract.");
        var c = new ProCatalog { Family = family };
        // EditFamily opens a separate family document, which the finally block closes without
        // saving.
        var edit = doc.EditFamily(family);
        try
        {
            var fm = edit.FamilyManager;
            // A parameter counts as writable only if it is not read-only, not reporting and not
            // driven by a formula, and Type is the inverse of IsInstance.
            foreach (FamilyParameter p in fm.Parameters)
                if (p.StorageType == StorageType.Double && p.Definition.GetDataType() == SpecTypeId.Length)
                    c.Parameters.Add(new ParamChoice(p.Definition.Name, !p.IsInstance, !p.IsReadOnly && !p.IsReporting && !p.IsDeterminedByFormula));
            foreach (Autodesk.Revit.DB.FamilyType ft in fm.Types)
            {
                // Values are converted from internal feet to millimetres by 304.8, so 0.2296588 ft
                // becomes 70; a missing, non-double or empty parameter gives 0.
                double Get(string name) { var p = fm.get_Parameter(name); return p != null && p.StorageType == StorageType.Double ? ft.AsDouble(p).GetValueOrDefault() * 304.8 : 0; }
                double stud = Get("StudSize");
                // StudSize wins, and Profile Type and then Profile_Size are tried only while the
                // result is still zero or below.
                if (stud <= 0)
                    stud = Get("Profile Type");
                if (stud <= 0)
                    stud = Get("Profile_Size");
                double channel = Get("ChannelWidth");
                // Type names such as "CStud_70_Channel_72" or "50mmCStud 52mm" yield stud 70/50
                // and channel 72/52; "CStud_70" yields stud 70 and no channel. They only fill values
                // the parameters left at zero or below.
                var match = System.Text.RegularExpressions.Regex.Match(ft.Name, @"(?:CStud[_ ]*(?<s>\d+(?:\.\d+)?)|(?<s>\d+(?:\.\d+)?)mmC(?:Stud)?)(?:[_ ]*(?:Channel[_ ]*)?(?<c>\d+(?:\.\d+)?)(?:mm)?)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    if (stud <= 0)
                        stud = double.Parse(match.Groups["s"].Value, System.Globalization.CultureInfo.InvariantCulture);
                    if (channel <= 0 && match.Groups["c"].Success)
                        channel = double.Parse(match.Groups["c"].Value, System.Globalization.CultureInfo.InvariantCulture);
                }
                // Allowance is stored in millimetres, or as 0 when absent.
                c.Types.Add(new StudOption(ft.Name, stud, channel, Get("Allowance")));
            }
        }
        finally { edit.Close(false); }
        return c;
    }

    internal static ParamChoice? Suggest(IEnumerable<ParamChoice> choices, params string[] names)
    {
        foreach (var name in names)
        {
            // Names are tried in the given order without regard to case, and within one name the
            // instance choice comes before the type choice.
            var x = choices.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Type).ToList();
            if (x.Count > 0) return x[0];
        }
        // No name matched any choice.
        return null;
    }
}
