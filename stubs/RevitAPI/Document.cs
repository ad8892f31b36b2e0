// Stand-in for Revit's API (RevitAPI.dll): documents read from JSON model files (mm, degrees), families, copying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        internal readonly List<Action> log = new List<Action>();
        internal Transaction tx; internal int subs, groups; internal bool linked; internal long nextId = 1_000_000; internal string uid;
        internal Document() { Create = new Creation.Document(this); }
        public bool IsReadOnly { get; internal set; }
        public bool IsFamilyDocument { get; internal set; }
        public string PathName { get; internal set; } = "";
        public string Title { get; internal set; } = "";
        public ProjectInformation ProjectInformation { get; internal set; }
        public FamilyManager FamilyManager { get; internal set; }
        public Creation.Document Create { get; }
        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
        /// <summary>
        /// Does nothing in this stub, whereas Revit regenerates the model here so that geometry and
        /// dependent values reflect earlier changes.
        /// </summary>
        public void Regenerate() { }
        /// <summary>
        /// Always returns true and leaves the document open and usable in this stub, whereas Revit
        /// closes the document, which then can no longer be used.
        /// </summary>
        public bool Close(bool saveModified) => true;

        /// <summary>Reads a family file; false (family null) when a family of that name is already loaded.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            Change(null);
            var j = Json(filename);
            var name = Str(j, "name") ?? Path.GetFileNameWithoutExtension(filename);
            if (Of<Family>().Any(f => f.Name == name)) return false;
            family = ReadFamily(j, name, false);
            return true;
        }

        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || loadedFamily.doc != this) throw new Exceptions.ArgumentException("The family does not belong to this document.");
            if (tx != null) throw new InvalidOperationException("EditFamily cannot be called while a transaction is open.");
            // The family document made here holds no elements, only a title, a unique id and a
            // FamilyManager, unlike Revit, which opens the family's full document with its
            // elements.
            return new Document { IsFamilyDocument = true, Title = loadedFamily.Name, uid = loadedFamily.UniqueId + "-rfa", FamilyManager = new FamilyManager(loadedFamily) };
        }

        internal IEnumerable<T> Of<T>() where T : Element => elements.Values.OfType<T>();

        /// <summary>Every change passes here: it needs a started transaction and records how to undo it.</summary>
        internal void Change(Action undo)
        {
            if (tx == null) throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            if (undo != null) log.Add(undo);
        }
        internal void Undo(int mark)
        {
            for (int i = log.Count - 1; i >= mark; i--) log[i]();
            if (mark < log.Count) log.RemoveRange(mark, log.Count - mark);
        }
        internal T Add<T>(T e, bool record = true) where T : Element
        {
            if (record) Change(() => { elements.Remove(e.id.Value); e.valid = false; });
            e.doc = this;
            if (e.id == null) e.id = new ElementId(nextId++);
            elements[e.id.Value] = e;
            return e;
        }

        // ---- JSON model and family files ----
        static JsonElement Json(string path)
        {
            using (var d = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                return d.RootElement.Clone();
        }
        static bool Has(JsonElement j, string p, out JsonElement v) { v = default; return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(p, out v) && v.ValueKind != JsonValueKind.Null; }
        static string Str(JsonElement j, string p) => Has(j, p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static double Num(JsonElement j, string p) => Has(j, p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        static bool Bool(JsonElement j, string p) => Has(j, p, out var v) && v.ValueKind == JsonValueKind.True;
        static IEnumerable<JsonElement> Arr(JsonElement j, string p) => Has(j, p, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement>();
        static ElementId Ref(JsonElement j, string p) => Has(j, p, out var v) && v.ValueKind == JsonValueKind.Number ? new ElementId(v.GetInt64()) : ElementId.InvalidElementId;
        static ElementId Id(JsonElement j) { var r = Ref(j, "id"); return r == ElementId.InvalidElementId ? null : r; }
        static XYZ Pt(JsonElement j, string p, double scale)
        {
            if (!Has(j, p, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var c = v.EnumerateArray().Select(x => x.GetDouble() / scale).ToList();
            return new XYZ(c.ElementAtOrDefault(0), c.ElementAtOrDefault(1), c.ElementAtOrDefault(2));
        }
        T Get<T>(JsonElement j, string p) where T : Element => GetElement(Ref(j, p)) as T
            ?? throw new InvalidDataException($"{PathName}: element {Ref(j, p)} ('{p}' of {Ref(j, "id")}) is not a {typeof(T).Name}.");

        /// <summary>Values in mm for Length parameters; Number, Integer and Text as they are.</summary>
        static void Values(Element e, JsonElement j, IEnumerable<ParamDef> defs)
        {
            if (!Has(j, "values", out var vs) || vs.ValueKind != JsonValueKind.Object) return;
            foreach (var v in vs.EnumerateObject())
            {
                var d = defs.FirstOrDefault(x => x.Name == v.Name); if (d == null) continue;
                var x = v.Value;
                if (d.Storage == StorageType.String) e.values[d.Id] = x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString();
                else if (d.Storage == StorageType.Integer) e.values[d.Id] = x.ValueKind == JsonValueKind.True ? 1 : x.ValueKind == JsonValueKind.False ? 0 : (int)x.GetDouble();
                else e.values[d.Id] = d.Spec == SpecTypeId.Length ? x.GetDouble() / 304.8 : x.GetDouble();
            }
        }

        Family ReadFamily(JsonElement j, string name, bool model)
        {
            var f = new Family { name = name, cat = Str(j, "category"), id = model ? Id(j) : null,
                placement = Enum.TryParse(Str(j, "placement"), out FamilyPlacementType pt) ? pt : FamilyPlacementType.OneLevelBased,
                nested = Arr(j, "nested").Select(x => x.GetString()).ToList() };
            if (Has(j, "box", out var b) && b.ValueKind == JsonValueKind.Object)
                f.box = new[] { "width", "height", "depth" }.Select(k => Has(b, k, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? (object)v.GetDouble() : null : null).ToArray();
            long n = 1;
            foreach (var p in Arr(j, "parameters"))
            {
                var t = Str(p, "type") ?? "Text"; var g = Str(p, "guid");
                f.defs.Add(new ParamDef
                {
                    Id = n++, Name = Str(p, "name"), Instance = Bool(p, "instance"), ReadOnly = Bool(p, "readOnly"), Reporting = Bool(p, "reporting"),
                    Formula = Has(p, "formula", out var fo) && fo.ValueKind != JsonValueKind.False && !(fo.ValueKind == JsonValueKind.String && fo.GetString() == ""),
                    Guid = g == null ? (Guid?)null : new Guid(g),
                    Storage = t == "Length" || t == "Number" ? StorageType.Double : t == "Integer" ? StorageType.Integer : StorageType.String,
                    Spec = t == "Length" ? SpecTypeId.Length : t == "Number" ? SpecTypeId.Number : t == "Integer" ? SpecTypeId.Int.Integer : SpecTypeId.String.Text
                });
            }
            Add(f, !model);
            foreach (var t in Arr(j, "types"))
            {
                var s = new FamilySymbol { family = f, name = Str(t, "name"), cat = f.cat, id = model ? Id(t) : null };
                Values(s, t, f.defs.Concat(ParamDef.BuiltIns));
                Add(s, !model);
            }
            return f;
        }

        internal static Document Load(string path, int depth = 0)
        {
            var j = Json(path);
            var title = Path.GetFileNameWithoutExtension(path);
            var d = new Document { PathName = path, Title = title, IsReadOnly = Bool(j, "readOnly"), uid = Str(j, "uniqueId") ?? title, linked = depth > 0 };
            foreach (var x in Arr(j, "levels")) d.Add(new Level { id = Id(x), name = Str(x, "name"), cat = "Levels", elevation = Num(x, "elevation") / 304.8 }, false);
            foreach (var x in Arr(j, "materials")) d.Add(new Material { id = Id(x), name = Str(x, "name"), cat = "Materials" }, false);
            foreach (var x in Arr(j, "wallTypes"))
            {
                var t = new WallType { id = Id(x), name = Str(x, "name"), cat = "Walls", kind = Enum.TryParse(Str(x, "kind"), out WallKind k) ? k : WallKind.Basic };
                foreach (var l in Arr(x, "layers"))
                    t.layers.Add((Enum.TryParse(Str(l, "function"), out MaterialFunctionAssignment f) ? f : MaterialFunctionAssignment.None, Num(l, "width") / 304.8, Ref(l, "material")));
                d.Add(t, false);
            }
            foreach (var x in Arr(j, "walls"))
                d.Add(new Wall { id = Id(x), type = d.Get<WallType>(x, "type"), levelId = Ref(x, "level"), cat = "Walls",
                    start = Pt(x, "start", 304.8) ?? XYZ.Zero, end = Pt(x, "end", 304.8) ?? XYZ.Zero, height = Num(x, "height") / 304.8 }, false);
            foreach (var x in Arr(j, "families")) d.ReadFamily(x, Str(x, "name"), true);
            foreach (var x in Arr(j, "instances"))
            {
                var s = d.Get<FamilySymbol>(x, "type");
                var i = new FamilyInstance { id = Id(x), symbol = s, host = d.GetElement(Ref(x, "host")), levelId = Ref(x, "level"), cat = s.cat,
                    point = Pt(x, "point", 304.8) ?? XYZ.Zero, facing = (Pt(x, "facing", 1) ?? XYZ.BasisY).Normalize(), hand = (Pt(x, "hand", 1) ?? XYZ.BasisX).Normalize() };
                i.Defaults(); Values(i, x, i.Defs); d.Add(i, false);
                s.active = true;
            }
            foreach (var x in Arr(j, "links"))
            {
                var file = Str(x, "file"); var full = file == null ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), file));
                d.Add(new RevitLinkInstance { id = Id(x), name = Str(x, "name") ?? file, cat = "RVT Links", origin = Pt(x, "origin", 304.8) ?? XYZ.Zero,
                    angle = Num(x, "rotation") * Math.PI / 180, link = full != null && File.Exists(full) && depth < 8 ? Load(full, depth + 1) : null }, false);
            }
            d.nextId = d.elements.Count == 0 ? 1 : d.elements.Keys.Max() + 1;
            d.ProjectInformation = d.Add(new ProjectInformation { name = "Project Information", cat = "Project Information", uid = d.uid }, false);
            return d;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document doc; readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();
        public FilteredElementCollector(Document document) { doc = document; }
        public FilteredElementCollector OfClass(Type type) { filters.Add(type.IsInstanceOfType); return this; }
        /// <summary>
        /// With no OfClass call this stub returns every element, while Revit throws when a
        /// collector is iterated before any filter has been applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => doc.elements.Values.Where(e => filters.All(f => f(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The family document's view of a loaded family: its parameters and current types.</summary>
    public class FamilyManager
    {
        internal FamilyManager(Family f)
        {
            Parameters = new FamilyParameterSet(f.defs.Select(d => new FamilyParameter(d)));
            Types = new FamilyTypeSet(f.Symbols.Select(s => new FamilyType(s.Name, new Dictionary<long, object>(s.values))));
        }
        public FamilyParameterSet Parameters { get; }
        public FamilyTypeSet Types { get; }
        public FamilyParameter get_Parameter(string name) => Parameters.FirstOrDefault(p => p.def.Name == name);
    }
    public class FamilyParameterSet : List<FamilyParameter> { internal FamilyParameterSet(IEnumerable<FamilyParameter> p) : base(p) { } }
    public class FamilyTypeSet : List<FamilyType> { internal FamilyTypeSet(IEnumerable<FamilyType> t) : base(t) { } }
    public class FamilyParameter
    {
        internal readonly ParamDef def;
        internal FamilyParameter(ParamDef d) { def = d; }
        public ElementId Id => new ElementId(def.Id);
        public Definition Definition => new Definition(def.Name, def.Spec);
        public StorageType StorageType => def.Storage;
        public bool IsInstance => def.Instance;
        public bool IsReadOnly => def.ReadOnly;
        public bool IsReporting => def.Reporting;
        public bool IsDeterminedByFormula => def.Formula;
        public bool IsShared => def.Guid.HasValue;
    }
    public class FamilyType
    {
        readonly Dictionary<long, object> values;
        internal FamilyType(string name, Dictionary<long, object> v) { Name = name; values = v; }
        public string Name { get; }
        public bool HasValue(FamilyParameter familyParameter) => values.ContainsKey(familyParameter.def.Id);
        public double? AsDouble(FamilyParameter familyParameter) => values.TryGetValue(familyParameter.def.Id, out var v) && v is double d ? d : (double?)null;
    }

    public enum DuplicateTypeAction { Abort, UseDestinationTypes }
    public interface IDuplicateTypeNamesHandler { DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args); }
    public class DuplicateTypeNamesHandlerArgs
    {
        readonly List<ElementId> ids;
        internal DuplicateTypeNamesHandlerArgs(Document d, IEnumerable<ElementId> typeIds) { Document = d; ids = typeIds.ToList(); }
        public Document Document { get; }
        public ICollection<ElementId> GetTypeIds() => ids.ToList();
    }
    public class CopyPasteOptions : IDisposable
    {
        internal IDuplicateTypeNamesHandler handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { this.handler = handler; }
        public void Dispose() { }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
            => (document.GetElement(elementToMove) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.")).MoveBy(translation);

        /// <summary>Copies family types (and their family when missing) between documents, with every type of the
        /// families they nest (named in the family's "nested" list); same-named types go to the handler.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            var dest = destinationDocument; dest.Change(null);
            // This stub copies family types only and throws for anything else, unlike Revit, which
            // copies elements of any kind; the transform argument is never used here.
            var requested = elementsToCopy.Select(i => sourceDocument.GetElement(i) as FamilySymbol ?? throw new Exceptions.ArgumentException("The stand-in copies family types only.")).ToList();
            var symbols = requested.Concat(sourceDocument.Of<FamilySymbol>().Where(n => requested.Any(s => s.family.nested.Contains(n.FamilyName)))).ToList();
            FamilySymbol Existing(FamilySymbol s) => dest.Of<FamilySymbol>().FirstOrDefault(d => d.FamilyName == s.FamilyName && d.Name == s.Name);
            var clashes = symbols.Select(Existing).Where(d => d != null).Select(d => d.Id).Distinct().ToList();
            if (clashes.Count > 0 && options?.handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(dest, clashes)) == DuplicateTypeAction.Abort)
                throw new Exceptions.OperationCanceledException("The copy was cancelled because of duplicate type names.");
            var result = new List<ElementId>();
            foreach (var s in symbols)
            {
                var d = Existing(s);
                if (d == null)
                {
                    var src = s.family;
                    var f = dest.Of<Family>().FirstOrDefault(x => x.Name == src.Name)
                        ?? dest.Add(new Family { name = src.name, cat = src.cat, placement = src.placement, box = src.box, defs = src.defs, nested = src.nested });
                    d = new FamilySymbol { family = f, name = s.name, cat = f.cat };
                    foreach (var kv in s.values)
                    {
                        var sd = src.defs.Concat(ParamDef.BuiltIns).FirstOrDefault(x => x.Id == kv.Key);
                        var td = sd == null ? null : f.defs.Concat(ParamDef.BuiltIns).FirstOrDefault(x => x.Name == sd.Name && x.Storage == sd.Storage);
                        if (td != null) d.values[td.Id] = kv.Value;
                    }
                    dest.Add(d);
                }
                if (requested.Contains(s)) result.Add(d.Id);
            }
            return result;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    public class Document
    {
        readonly DB.Document doc;
        internal Document(DB.Document d) { doc = d; }
        /// <summary>Wall-hosted placement: hand along the wall, facing its left normal, at the given point.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            doc.Change(null);
            if (symbol == null || symbol.doc != doc) throw new Exceptions.ArgumentException("The symbol does not belong to this document.");
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            // This stub accepts only walls of this document as hosts, while Revit also hosts such
            // instances on other elements, for example floors, ceilings and roofs.
            if (!(host is Wall wall) || wall.doc != doc) throw new Exceptions.ArgumentException("The stand-in hosts instances on walls of this document only.");
            if (level == null || level.doc != doc) throw new Exceptions.ArgumentException("The level does not belong to this document.");
            var dir = new XYZ(wall.end.X - wall.start.X, wall.end.Y - wall.start.Y, 0).Normalize();
            var i = new FamilyInstance { symbol = symbol, host = wall, levelId = level.Id, cat = symbol.cat, point = location, hand = dir, facing = new XYZ(-dir.Y, dir.X, 0) };
            i.Defaults();
            return doc.Add(i);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    public class Application
    {
        /// <summary>Opens a JSON model file (the stand-in for .rvt) with its links.</summary>
        public Document OpenDocumentFile(string filePath) => Document.Load(System.IO.Path.GetFullPath(filePath));
    }
}
