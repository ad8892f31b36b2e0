// Stand-in for Revit's API (RevitAPI.dll): elements and parameters, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId o) => o is object && o.Value == Value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum BuiltInParameter { ALL_MODEL_INSTANCE_COMMENTS = -9001, ALL_MODEL_MARK = -9002, WALL_STRUCTURAL_SIGNIFICANT = -9003, HOST_VOLUME_COMPUTED = -9004 }
    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, Adaptive }
    public enum WallKind { Unknown, Basic, Curtain, Stacked }
    public enum WallCrossSection { Vertical, SingleSlanted, Tapered }
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    /// <summary>A parameter definition: built-in (negative id) or from a family file (positive id).</summary>
    internal sealed class ParamDef
    {
        internal long Id; internal string Name; internal bool Instance, ReadOnly, Reporting, Formula; internal Guid? Guid;
        internal StorageType Storage; internal ForgeTypeId Spec;
        internal static readonly ParamDef[] BuiltIns = { Text(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments"), Text(BuiltInParameter.ALL_MODEL_MARK, "Mark") };
        static ParamDef Text(BuiltInParameter id, string name) => new ParamDef { Id = (long)id, Name = name, Instance = true, Storage = StorageType.String, Spec = SpecTypeId.String.Text };
    }

    public class Definition
    {
        readonly ForgeTypeId type;
        internal Definition(string name, ForgeTypeId t) { Name = name; type = t; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => type;
    }

    public class Parameter
    {
        internal readonly Element owner; internal readonly ParamDef def;
        internal Parameter(Element o, ParamDef d) { owner = o; def = d; }
        public ElementId Id => new ElementId(def.Id);
        public Definition Definition => new Definition(def.Name, def.Spec);
        public StorageType StorageType => def.Storage;
        public bool HasValue => owner.values.ContainsKey(def.Id);
        public bool IsReadOnly => def.ReadOnly || def.Reporting || def.Formula;
        public bool IsShared => def.Guid.HasValue;
        public Guid GUID => def.Guid ?? throw new InvalidOperationException("'" + def.Name + "' is not a shared parameter.");
        public Element Element => owner;
        object Raw => owner.values.TryGetValue(def.Id, out var v) ? v : null;
        public double AsDouble() => Raw is double d ? d : 0;
        public int AsInteger() => Raw is int i ? i : 0;
        public string AsString() => Raw as string;
        public bool Set(double value) => Put(StorageType.Double, value);
        public bool Set(int value) => Put(StorageType.Integer, value);
        public bool Set(string value) => Put(StorageType.String, value);
        bool Put(StorageType t, object v)
        {
            owner.doc.Change(null);
            if (IsReadOnly || t != def.Storage) return false;
            owner.Put(def.Id, v);
            return true;
        }
    }
    public class ParameterSet : List<Parameter> { internal ParameterSet(IEnumerable<Parameter> p) : base(p) { } }

    public class Category { internal Category(string name) { Name = name; } public string Name { get; } }

    public class Element
    {
        internal Document doc; internal ElementId id; internal string name, cat, uid; internal bool valid = true;
        internal ElementId levelId = ElementId.InvalidElementId;
        internal readonly Dictionary<long, object> values = new Dictionary<long, object>();
        internal readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        public ElementId Id => id;
        public string UniqueId => uid ?? doc.uid + "-" + id.Value.ToString("x8", CultureInfo.InvariantCulture);
        public virtual string Name => name;
        public Document Document => doc;
        public Category Category => cat == null ? null : new Category(cat);
        public bool IsValidObject => valid;
        public ElementId LevelId => levelId;
        public virtual Location Location => null;
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;
        public virtual GeometryElement get_Geometry(Options options) => null;
        internal virtual IEnumerable<ParamDef> Defs => ParamDef.BuiltIns;
        public ParameterSet Parameters => new ParameterSet(Defs.Select(d => new Parameter(this, d)));
        public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(p => p.def.Name == name);
        public IList<Parameter> GetParameters(string name) => Parameters.Where(p => p.def.Name == name).ToList();
        public Parameter get_Parameter(Guid guid) => Parameters.FirstOrDefault(p => p.def.Guid == guid);
        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out var e) ? e.Clone() : new Entity();
        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            var g = entity.Schema.GUID; bool had = entities.TryGetValue(g, out var old);
            doc.Change(() => { if (had) entities[g] = old; else entities.Remove(g); });
            entities[g] = entity.Clone();
        }
        internal void Put(long key, object v)
        {
            bool had = values.TryGetValue(key, out var old);
            doc.Change(() => { if (had) values[key] = old; else values.Remove(key); });
            values[key] = v;
        }
        internal virtual void MoveBy(XYZ delta) => throw new Exceptions.ArgumentException("The stand-in cannot move this element.");
    }

    public class ElementType : Element
    {
        /// <summary>
        /// ElementType.Duplicate always throws here, so only FamilySymbol can be duplicated; in
        /// Revit, other element types such as WallType duplicate too.
        /// </summary>
        public virtual ElementType Duplicate(string name) => throw new InvalidOperationException("The stand-in duplicates family types only.");
    }

    public class Family : Element
    {
        internal FamilyPlacementType placement; internal object[] box; internal List<ParamDef> defs = new List<ParamDef>(); internal List<string> nested = new List<string>();
        public FamilyPlacementType FamilyPlacementType => placement;
        internal IEnumerable<FamilySymbol> Symbols => doc.Of<FamilySymbol>().Where(s => s.family == this);
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Symbols.Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        internal Family family; internal bool active;
        public Family Family => family;
        public string FamilyName => family.Name;
        public bool IsActive => active;
        public void Activate() { if (active) return; doc.Change(() => active = false); active = true; }
        internal override IEnumerable<ParamDef> Defs => ParamDef.BuiltIns.Concat(family.defs.Where(d => !d.Instance));
        public override ElementType Duplicate(string name)
        {
            if (string.IsNullOrEmpty(name) || family.Symbols.Any(s => s.Name == name))
                throw new Exceptions.ArgumentException("The name '" + name + "' is already in use in family '" + family.Name + "'.");
            var s = new FamilySymbol { family = family, name = name, cat = cat };
            foreach (var kv in values) s.values[kv.Key] = kv.Value;
            return doc.Add(s);
        }
    }

    public class FamilyInstance : Element
    {
        internal FamilySymbol symbol; internal Element host; internal XYZ point, facing, hand;
        public FamilySymbol Symbol => symbol;
        public Element Host => host;
        public override string Name => symbol.Name;
        public override ElementId GetTypeId() => symbol.Id;
        /// <summary>
        /// Location is always a LocationPoint here, whereas in Revit an instance of a curve-based
        /// family reports a LocationCurve.
        /// </summary>
        public override Location Location => new LocationPoint(point);
        public XYZ FacingOrientation => facing;
        public XYZ HandOrientation => hand;
        /// <summary>
        /// CanFlipFacing and CanFlipHand are always true here and flipping always succeeds, while
        /// in Revit they depend on whether the family allows flipping.
        /// </summary>
        public bool CanFlipFacing => true;
        public bool CanFlipHand => true;
        public bool flipFacing() { var old = facing; doc.Change(() => facing = old); facing = -old; return true; }
        public bool flipHand() { var old = hand; doc.Change(() => hand = old); hand = -old; return true; }
        internal override void MoveBy(XYZ delta) { var old = point; doc.Change(() => point = old); point = old + delta; }
        public Transform GetTransform() => new Transform { Origin = point, BasisX = hand, BasisY = facing, BasisZ = XYZ.BasisZ };
        internal override IEnumerable<ParamDef> Defs => ParamDef.BuiltIns.Concat(symbol.family.defs.Where(d => d.Instance));
        /// <summary>New instances take their instance values from the type's stored defaults.</summary>
        internal void Defaults() { foreach (var d in symbol.family.defs.Where(d => d.Instance)) if (symbol.values.TryGetValue(d.Id, out var v)) values[d.Id] = v; }
        double Size(object spec)
        {
            if (spec is double mm) return mm / 304.8;
            if (spec is string n) foreach (var p in new[] { LookupParameter(n), symbol.LookupParameter(n) })
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double) return p.AsDouble();
            return 0;
        }
        XYZ[] Corners()
        {
            var b = symbol.family.box; if (b == null) return null;
            double w = Size(b[0]) / 2, h = Size(b[1]), d = Size(b[2]) / 2; var t = GetTransform();
            return (from z in new[] { 0, h } from y in new[] { -d, d } from x in new[] { -w, w } select t.OfPoint(new XYZ(x, y, z))).ToArray();
        }
        /// <summary>
        /// The box is returned as a Solid at the top level of the GeometryElement; in Revit, a
        /// family instance's geometry usually comes wrapped in a GeometryInstance that has to be
        /// opened with GetInstanceGeometry.
        /// </summary>
        public override GeometryElement get_Geometry(Options options) { var c = Corners(); return new GeometryElement(c == null ? new GeometryObject[0] : new GeometryObject[] { new Solid(c) }); }
        public override BoundingBoxXYZ get_BoundingBox(View view) { var c = Corners(); return c == null ? null : BoundingBoxXYZ.Of(c); }
    }

    public class Wall : Element
    {
        internal WallType type; internal XYZ start, end; internal double height;
        public WallType WallType => type;
        public double Width => type.Width;
        /// <summary>
        /// The cross-section is fixed at Vertical here, while in Revit a wall can also be slanted
        /// or tapered.
        /// </summary>
        public WallCrossSection CrossSection => WallCrossSection.Vertical;
        public override string Name => type.Name;
        public override ElementId GetTypeId() => type.Id;
        /// <summary>
        /// The wall's base height here is just the elevation of its level, and no base offset is
        /// added as Revit does when it places the location line.
        /// </summary>
        double Z => (doc.GetElement(levelId) as Level)?.Elevation ?? 0;
        XYZ S => new XYZ(start.X, start.Y, Z);
        XYZ E => new XYZ(end.X, end.Y, Z);
        public override Location Location => new LocationCurve(Line.CreateBound(S, E));
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var d = (E - S).Normalize(); var n = new XYZ(-d.Y, d.X, 0) * (Width / 2); var up = XYZ.BasisZ * height;
            var plan = new[] { S + n, S - n, E + n, E - n };
            return BoundingBoxXYZ.Of(plan.Concat(plan.Select(p => p + up)));
        }
        internal override void MoveBy(XYZ delta) { XYZ s = start, e = end; doc.Change(() => { start = s; end = e; }); start = s + delta; end = e + delta; }
    }

    public class WallType : ElementType
    {
        internal WallKind kind; internal List<(MaterialFunctionAssignment f, double w, ElementId m)> layers = new List<(MaterialFunctionAssignment, double, ElementId)>();
        public WallKind Kind => kind;
        public double Width => layers.Sum(l => l.w);
        public CompoundStructure GetCompoundStructure() => layers.Count == 0 ? null : new CompoundStructure(layers);
    }
    public class CompoundStructure
    {
        readonly List<(MaterialFunctionAssignment f, double w, ElementId m)> layers;
        internal CompoundStructure(IEnumerable<(MaterialFunctionAssignment, double, ElementId)> l) { layers = l.ToList(); }
        /// <summary>
        /// IsVerticallyHomogeneous always returns true here, while in Revit a structure with
        /// stacked regions or sweeps returns false.
        /// </summary>
        public bool IsVerticallyHomogeneous() => true;
        public int LayerCount => layers.Count;
        public MaterialFunctionAssignment GetLayerFunction(int layerIdx) => layers[layerIdx].f;
        public double GetLayerWidth(int layerIdx) => layers[layerIdx].w;
        public ElementId GetMaterialId(int layerIdx) => layers[layerIdx].m;
    }

    public class Level : Element { internal double elevation; public double Elevation => elevation; }
    public class Material : Element { }
    public class ProjectInformation : Element { }
    public class View : Element { }

    public class RevitLinkInstance : Element
    {
        internal Document link; internal XYZ origin; internal double angle;
        public Document GetLinkDocument() => link;
        /// <summary>Rotation about Z, then the origin.</summary>
        public Transform GetTotalTransform() { var t = Transform.CreateRotation(XYZ.BasisZ, angle); t.Origin = origin; return t; }
    }

    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> items = new List<Element>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Insert(Element element) { if (items.Contains(element)) return false; items.Add(element); return true; }
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A picked element: in a link, ElementId is the link instance and LinkedElementId the element inside it.</summary>
    public class Reference
    {
        public Reference(ElementId elementId, ElementId linkedElementId) { ElementId = elementId; LinkedElementId = linkedElementId ?? ElementId.InvalidElementId; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
