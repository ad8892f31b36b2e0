/*
 * Collects every instance of one family and records, through Extensible Storage, which source each
 * placed element came from. TrackingSchema returns the schema with a fixed GUID, building it only
 * when Schema.Lookup does not find it. Tag writes a Key string onto an element, and Existing reads
 * back every such string from family instances in a document, as a set that can be checked against
 * new Key values.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Torvino.BWICExchange;

internal static class FamilyBatch {
  private static readonly Guid SchemaId = new("7BF505AF-5EF8-443A-AACA-761BF37C8A6D");

  /// <summary>
  /// Matching is by Family id, so instances of every type of the seed's family are included, sorted
  /// by element id.
  /// </summary>
  internal static List<FamilyInstance> Collect(Document document, FamilyInstance seed) {
    var familyId = seed.Symbol.Family.Id;
    return new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
      .Where(i => i.Symbol is not null && i.Symbol.Family.Id == familyId)
      .OrderBy(i => i.Id.Value).ToList();
  }

  internal static Schema TrackingSchema() {
    Schema? existing = Schema.Lookup(SchemaId);
    if (existing is not null) return existing;
    var builder = new SchemaBuilder(SchemaId);
    builder.SetSchemaName("BWICExchangeSourceIdentity");
    builder.SetReadAccessLevel(AccessLevel.Public);
    builder.SetWriteAccessLevel(AccessLevel.Public);
    // The schema holds a single string field, which both Tag and Existing address by the name
    // "SourceKey".
    builder.AddSimpleField("SourceKey", typeof(string));
    return builder.Finish();
  }

  /// <summary>
  /// For example, Key("12", "345", "678") gives "12|345|678".
  /// </summary>
  internal static string Key(string linkId, string sourceId, string targetFamilyId) => linkId + "|" + sourceId + "|" + targetFamilyId;

  internal static HashSet<string> Existing(Document document) {
    var keys = new HashSet<string>(StringComparer.Ordinal);
    Schema? schema = Schema.Lookup(SchemaId);
    // When the schema is not known, no element can carry its entity, so the set is empty.
    if (schema is null) return keys;
    foreach (Element e in new FilteredElementCollector(document).OfClass(typeof(FamilyInstance))) {
      // Elements without this schema's data give an invalid entity and are skipped. Repeated keys
      // collapse into one entry in the set.
      Entity entity = e.GetEntity(schema);
      if (entity.IsValid()) keys.Add(entity.Get<string>(schema.GetField("SourceKey")));
    }
    return keys;
  }

  /// <summary>
  /// SetEntity replaces any earlier entity of this schema on the target. Changing an element in
  /// Revit needs an open transaction.
  /// </summary>
  internal static void Tag(Element target, string key) {
    Schema schema = TrackingSchema();
    var entity = new Entity(schema);
    entity.Set(schema.GetField("SourceKey"), key);
    target.SetEntity(entity);
  }
}
