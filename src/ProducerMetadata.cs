/*
 * Stores provenance for generated or imported openings as one JSON string in a single
 * extensible-storage field, and sizes replacement instances. ProMetadata.Get creates or reuses the
 * schema that both writers use. Each writer builds a fresh entity and sets it on the target,
 * replacing any entity of this schema already there, so the last write wins. Read returns that
 * JSON, or an empty string when there is no schema or entity. ProPlacement.Apply writes reveal,
 * profile, width, height and optional depth, and refuses non-Length parameters and type values
 * that would change existing instances.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Torvino.BWICExchange;

internal static class ProMetadata
{
    /// <summary>
    /// This fixed GUID identifies the schema in every document, so changing it would leave data
    /// already stored unreadable by Read.
    /// </summary>
    private static readonly System.Guid Id = new("F24A3E91-9F15-4B73-A371-0C1DD6D78BA6");
    internal static Schema Get()
    {
        // A schema GUID can be registered only once per session, so an existing one is reused
        // before building.
        var s = Schema.Lookup(Id); if (s != null) return s;
        var b = new SchemaBuilder(Id); b.SetSchemaName("BIMAPPProOpeningMetadata");
        b.SetReadAccessLevel(AccessLevel.Public); b.SetWriteAccessLevel(AccessLevel.Public);
        b.AddSimpleField("Data", typeof(string)); return b.Finish();
    }
    internal static void Write(FamilyInstance target, FamilyInstance source, string container, ParameterMap map, WallRule rule, OpeningAllowances allowances)
    {
        var schema = Get(); var e = new Entity(schema);
        // Revit lengths are in feet and are multiplied by 304.8 to give mm, so 2 ft becomes 609.6
        // mm. Allowances are already in mm and are stored unchanged.
        var payload = JsonSerializer.Serialize(new
        {
            producedBy = "BIMAPP Pro — BWIC Exchange", version = "1.6.0", schema = container, sourceUniqueId = source.UniqueId,
            sourceElementId = source.Id.Value, sourceFamilySymbol = source.Symbol.FamilyName, sourceCategory = source.Category?.Name,
            mappedSourceWidthParameter = map.SourceWidth.ToString(), mappedSourceHeightParameter = map.SourceHeight.ToString(),
            mappedTargetWidthParameter = map.TargetWidth.ToString(), mappedTargetHeightParameter = map.TargetHeight.ToString(),
            depthPolicy = map.DepthPolicy, sourceWidthMm = map.Width(source) * 304.8, sourceHeightMm = map.Height(source) * 304.8,
            targetWidthMm = map.TargetWidth.Get(target).AsDouble() * 304.8, targetHeightMm = map.TargetHeight.Get(target).AsDouble() * 304.8,
            structuralLayerIndex = rule.Layer.Index, structuralLayerMm = rule.Layer.Mm, allowanceLeftMm = allowances.Left,
            allowanceRightMm = allowances.Right, allowanceTopMm = allowances.Top, allowanceBottomMm = allowances.Bottom, allowanceRevealMm = allowances.Reveal
        });
        e.Set<string>(schema.GetField("Data"), payload); target.SetEntity(e);
    }
    internal static string Read(Element target)
    { var schema = Schema.Lookup(Id); if (schema == null) return ""; var e = target.GetEntity(schema); return e.IsValid() ? e.Get<string>(schema.GetField("Data")) : ""; }
}

/// <summary>
/// Records on an imported copy where it came from, in the Pro metadata entity that Audit and the CSV
/// export read.
/// </summary>
internal static class SourceIdentity
{
    internal static void Write(FamilyInstance target, FamilyInstance source, RevitLinkInstance link, string workflow)
    {
        var schema = ProMetadata.Get(); var e = new Entity(schema);
        var payload = JsonSerializer.Serialize(new
        {
            producedBy = "BIMAPP Pro — BWIC Exchange", version = "1.6.0", workflow, linkUniqueId = link.UniqueId, linkElementId = link.Id.Value,
            sourceUniqueId = source.UniqueId, sourceElementId = source.Id.Value, sourceFamily = source.Symbol.FamilyName, sourceType = source.Symbol.Name
        });
        e.Set<string>(schema.GetField("Data"), payload); target.SetEntity(e);
    }
}

internal static class ProPlacement
{
    /// <summary>
    /// Stud and the allowance reveal are in mm and are divided by 304.8 before being set.
    /// </summary>
    internal static void Apply(FamilyInstance replacement, ParameterMap map, double stud, double openingWidth, double openingHeight, double desiredDepth, OpeningAllowances allowance, bool targetWasExisting)
    {
        void SetOptional(string name, double value)
        {
            // Instance parameters win over type parameters.
            var p = replacement.LookupParameter(name) ?? replacement.Symbol.LookupParameter(name);
            if (p == null)
            {
                // A missing Allowance parameter is an error only when there is a reveal to apply.
                // A zero reveal, within 1e-7 ft, is skipped.
                if (name == "Allowance" && System.Math.Abs(value) > 1e-7) throw new System.InvalidOperationException("Family reveal is not mapped: the target has no Allowance parameter.");
                return;
            }
            if (p.StorageType != StorageType.Double || p.Definition.GetDataType() != SpecTypeId.Length) throw new System.InvalidOperationException(name + " must be a Length parameter.");
            // When an existing target is reused, a type parameter must already equal the value,
            // because setting it would also resize earlier instances of that type.
            if (targetWasExisting && p.Element is FamilySymbol && (!p.HasValue || System.Math.Abs(p.AsDouble() - value) > 1e-7)) throw new System.InvalidOperationException("Existing generated type conflicts with " + name + "; previous instances were not changed.");
            // A read-only parameter is accepted only if it already holds the value. For example, a
            // 12 mm reveal needs about 0.03937 ft within 1e-7.
            if (p.IsReadOnly) { if (!p.HasValue || System.Math.Abs(p.AsDouble() - value) > 1e-7) throw new System.InvalidOperationException(name + " is read-only and differs from the reviewed value."); }
            else if (!p.Set(value)) throw new System.InvalidOperationException("Cannot set " + name);
        }
        SetOptional("Allowance", allowance.Reveal / 304.8);
        if (stud > 0) SetOptional("Profile Type", stud / 304.8);
        // The last argument is true only when the target is newly created.
        map.TargetWidth.Set(replacement, openingWidth, !targetWasExisting);
        map.TargetHeight.Set(replacement, openingHeight, !targetWasExisting);
        // Depth is skipped when the policy says not to transfer it or when no depth parameter is
        // mapped.
        if (map.DepthPolicy != "Do not transfer depth" && map.TargetDepth != null) map.TargetDepth.Set(replacement, desiredDepth, !targetWasExisting);
    }
}
