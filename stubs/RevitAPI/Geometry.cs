// Stand-in for Revit's API (RevitAPI.dll): geometry and units. Lengths are feet inside (1 ft = 304.8 mm).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new XYZ();
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Negate() => -this;
        public XYZ Multiply(double k) => this * k;
        public XYZ Divide(double k) => this / k;
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? this : this / l; }
        public double DistanceTo(XYZ p) => (this - p).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.#########}, {1:0.#########}, {2:0.#########})", X, Y, Z);
    }

    /// <summary>Origin plus three basis columns: p' = Origin + BasisX*p.X + BasisY*p.Y + BasisZ*p.Z.</summary>
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize(); double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ R(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            return new Transform { BasisX = R(XYZ.BasisX), BasisY = R(XYZ.BasisY), BasisZ = R(XYZ.BasisZ) };
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Inverse
        {
            get
            {
                XYZ a = BasisX, b = BasisY, c = BasisZ; double det = a.DotProduct(b.CrossProduct(c));
                if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("The transform is not invertible.");
                XYZ r1 = b.CrossProduct(c) / det, r2 = c.CrossProduct(a) / det, r3 = a.CrossProduct(b) / det;
                var t = new Transform { BasisX = new XYZ(r1.X, r2.X, r3.X), BasisY = new XYZ(r1.Y, r2.Y, r3.Y), BasisZ = new XYZ(r1.Z, r2.Z, r3.Z) };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> p) => new BoundingBoxXYZ
        {
            Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)),
            Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z))
        };
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract IntersectionResult Project(XYZ point);
        public abstract Transform ComputeDerivatives(double parameter, bool normalized);
        public abstract double Length { get; }
    }

    /// <summary>A bound line; its raw parameter is the distance from the start point.</summary>
    public class Line : Curve
    {
        readonly XYZ p0, p1;
        Line(XYZ a, XYZ b) { p0 = a; p1 = b; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only near-coincident points (1e-9 ft) are rejected here, while Revit rejects any
            // line shorter than its much larger short-curve tolerance.
            if (endpoint1.DistanceTo(endpoint2) < 1e-9) throw new Exceptions.ArgumentException("The points are too close to make a line.");
            return new Line(endpoint1, endpoint2);
        }
        public XYZ Direction => (p1 - p0).Normalize();
        public override double Length => p0.DistanceTo(p1);
        public override XYZ GetEndPoint(int index) => index == 0 ? p0 : index == 1 ? p1 : throw new Exceptions.ArgumentException("The index must be 0 or 1.");
        public override IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(Length, (point - p0).DotProduct(Direction)));
            var q = p0 + Direction * t;
            return new IntersectionResult { XYZPoint = q, Parameter = t, Distance = q.DistanceTo(point) };
        }
        public override Transform ComputeDerivatives(double parameter, bool normalized) => new Transform
        {
            Origin = p0 + Direction * (normalized ? parameter * Length : parameter),
            BasisX = normalized ? p1 - p0 : Direction, BasisY = XYZ.Zero, BasisZ = XYZ.Zero
        };
    }

    public class Location { }
    public class LocationPoint : Location { internal LocationPoint(XYZ p) { Point = p; } public XYZ Point { get; } }
    public class LocationCurve : Location { internal LocationCurve(Curve c) { Curve = c; } public Curve Curve { get; } }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract class GeometryObject { }
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { items = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement geometry;
        internal GeometryInstance(GeometryElement g) { geometry = g; }
        public GeometryElement GetInstanceGeometry() => geometry;
    }

    /// <summary>A box from 8 corners, index = x + 2y + 4z (0 = low side, 1 = high side).</summary>
    public class Solid : GeometryObject
    {
        static readonly int[][] Quads = { new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
        internal Solid(XYZ[] c)
        {
            Volume = c[0].DistanceTo(c[1]) * c[0].DistanceTo(c[2]) * c[0].DistanceTo(c[4]);
            Faces = new FaceArray(Quads.Select(q => new Face(q.Select(i => c[i]).ToArray())));
        }
        public double Volume { get; }
        public FaceArray Faces { get; }
    }
    public class FaceArray : List<Face> { internal FaceArray(IEnumerable<Face> f) : base(f) { } }
    public class Face : GeometryObject
    {
        readonly XYZ[] corners;
        internal Face(XYZ[] c) { corners = c; }
        /// <summary>
        /// Triangulate returns only the quad's four corners with no triangles, whereas a Revit Mesh
        /// also exposes its triangles.
        /// </summary>
        public Mesh Triangulate() => new Mesh(corners);
    }
    public class Mesh : GeometryObject
    {
        internal Mesh(IEnumerable<XYZ> v) { Vertices = v.ToList(); }
        public IList<XYZ> Vertices { get; }
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId o) => o is object && o.TypeId == TypeId;
        public override bool Equals(object o) => Equals(o as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }
    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("standin.spec:length");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("standin.spec:number");
        public static class Int { public static ForgeTypeId Integer { get; } = new ForgeTypeId("standin.spec:integer"); }
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("standin.spec:text"); }
    }
    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("standin.unit:millimeters");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("standin.unit:meters");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("standin.unit:feet");
    }
    public static class UnitUtils
    {
        /// <summary>
        /// Only millimetres, metres and feet convert here, and any other unit throws, while Revit
        /// converts every unit that matches the value's spec.
        /// </summary>
        static double PerFoot(ForgeTypeId unit) => unit == UnitTypeId.Millimeters ? 304.8 : unit == UnitTypeId.Meters ? 0.3048 : unit == UnitTypeId.Feet ? 1
            : throw new Exceptions.ArgumentException("The stand-in does not convert " + unit + ".");
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PerFoot(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerFoot(unitTypeId);
    }
}
