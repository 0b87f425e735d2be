// Stand-in for the CAD host's Autodesk.AutoCAD.Geometry types (plain math), Extents3d/Extents2d and Colors, used by the plug-in in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Plain-math imitations of the host's geometry value types, matrices, curves, point and number
    /// collections, box extents and colours. Points and vectors combine through operators, and
    /// Matrix3d builds and multiplies 4x4 element arrays that points and vectors are pushed through
    /// to transform them. Curves turn a parameter into a point through PointAt. Extents3d grows a
    /// box from the points and boxes added to it. Color turns palette indices and RGB values into
    /// one another through a computed palette.
    /// </summary>
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        /// <summary>
        /// EqualVector and EqualPoint are internal here, as is Tolerance.Global, so code outside
        /// this stub cannot read them, whereas the host exposes all three publicly.
        /// </summary>
        internal double EqualVector { get; }
        internal double EqualPoint { get; }
        internal static Tolerance Global => new Tolerance(1e-12, 1e-10);
    }

    public struct Point2d
    {
        private readonly double _x, _y;
        public Point2d(double x, double y) { _x = x; _y = y; }
        public double X => _x;
        public double Y => _y;
        public override bool Equals(object o) => o is Point2d p && _x == p._x && _y == p._y;
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", _x, _y);
    }

    public struct Vector2d
    {
        private readonly double _x, _y;
        public Vector2d(double x, double y) { _x = x; _y = y; }
        public double X => _x;
        public double Y => _y;
        public double Length => Math.Sqrt(_x * _x + _y * _y);
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(_x / l, _y / l); }
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a._x * s, a._y * s);
        public override bool Equals(object o) => o is Vector2d v && _x == v._x && _y == v._y;
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", _x, _y);
    }

    public struct Point3d : IEquatable<Point3d>
    {
        private readonly double _x, _y, _z;
        public Point3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public double X => _x;
        public double Y => _y;
        public double Z => _z;
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Vector3d GetAsVector() => new Vector3d(_x, _y, _z);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public bool Equals(Point3d o) => _x == o._x && _y == o._y && _z == o._z;
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p._x + v.X, p._y + v.Y, p._z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p._x - v.X, p._y - v.Y, p._z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a._x - b._x, a._y - b._y, a._z - b._z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", _x, _y, _z);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        private readonly double _x, _y, _z;
        public Vector3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public double X => _x;
        public double Y => _y;
        public double Z => _z;
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(LengthSqrd);
        public double LengthSqrd => _x * _x + _y * _y + _z * _z;
        // A zero-length vector stays zero (as the host returns it).
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(_x / l, _y / l, _z / l); }
        public double DotProduct(Vector3d v) => _x * v._x + _y * v._y + _z * v._z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(_y * v._z - _z * v._y, _z * v._x - _x * v._z, _x * v._y - _y * v._x);
        public Vector3d Negate() => new Vector3d(-_x, -_y, -_z);
        public Vector3d MultiplyBy(double s) => new Vector3d(_x * s, _y * s, _z * s);
        public Vector3d TransformBy(Matrix3d m) => m.ApplyLinear(this);
        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        private bool IsZeroLength(Tolerance t) => Length <= t.EqualVector;
        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);
        // Parallel when the unit vectors' cross product is within the vector tolerance.
        public bool IsParallelTo(Vector3d v, Tolerance t)
        {
            if (IsZeroLength(t) || v.IsZeroLength(t)) return false;
            return GetNormal().CrossProduct(v.GetNormal()).Length <= t.EqualVector;
        }
        // The host's arbitrary-axis choice: Y x v for vectors close to Z, else Z x v; unit length.
        public Vector3d GetPerpendicularVector()
        {
            Vector3d n = GetNormal();
            return (Math.Abs(n._x) < 1.0 / 64 && Math.Abs(n._y) < 1.0 / 64 ? YAxis.CrossProduct(n) : ZAxis.CrossProduct(n)).GetNormal();
        }
        public bool Equals(Vector3d o) => _x == o._x && _y == o._y && _z == o._z;
        public override bool Equals(object o) => o is Vector3d v && Equals(v);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a._x + b._x, a._y + b._y, a._z + b._z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a._x - b._x, a._y - b._y, a._z - b._z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d a, double s) => a.MultiplyBy(s);
        public static Vector3d operator *(double s, Vector3d a) => a.MultiplyBy(s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a._x / s, a._y / s, a._z / s);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", _x, _y, _z);
    }

    public struct Scale3d
    {
        private readonly double _x, _y, _z;
        public Scale3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public double X => _x;
        public double Y => _y;
        public double Z => _z;
    }

    /// <summary>
    /// Carries only the X and Z axes in this stub, unlike the host's CoordinateSystem3d, which also
    /// gives an origin and a Y axis.
    /// </summary>
    public struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Vector3d x, Vector3d z) { Xaxis = x; Zaxis = z; }
        public Vector3d Xaxis { get; }
        public Vector3d Zaxis { get; }
    }

    // 4x4 affine matrix, row-major, transforming column vectors (p' = M * p). A default value
    // (no element array, as after loading an unset field) acts as the identity.
    public struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double E(int r, int c) => _m == null ? (r == c ? 1 : 0) : _m[r * 4 + c];
        private static Matrix3d Cols(Vector3d x, Vector3d y, Vector3d z, Vector3d t) => new Matrix3d(new[] {
            x.X, y.X, z.X, t.X,  x.Y, y.Y, z.Y, t.Y,  x.Z, y.Z, z.Z, t.Z,  0, 0, 0, 1 });

        public static Matrix3d Identity => Cols(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Vector3d(0, 0, 0));
        public static Matrix3d Displacement(Vector3d v) => Cols(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, v);
        public static Matrix3d Scaling(double s, Point3d center)
        {
            Vector3d c = center.GetAsVector();
            return Cols(Vector3d.XAxis * s, Vector3d.YAxis * s, Vector3d.ZAxis * s, c - c * s);
        }
        // Right-handed rotation by angle about the axis through center (Rodrigues).
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c, x = k.X, y = k.Y, z = k.Z;
            var r = new Matrix3d(new[] {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1 });
            Vector3d cv = center.GetAsVector();
            return Displacement(cv) * r * Displacement(-cv);
        }
        // Maps the "from" system onto the "to" system: To * From^-1.
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ,
            Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
            => Cols(toX, toY, toZ, toOrigin.GetAsVector()) * Cols(fromX, fromY, fromZ, fromOrigin.GetAsVector()).Inverse();

        // World to the object coordinate system of a plane normal (arbitrary axis algorithm).
        public static Matrix3d WorldToPlane(Vector3d normal)
            => Cols(Autodesk.AutoCAD.DatabaseServices.Ocs.X(normal), Autodesk.AutoCAD.DatabaseServices.Ocs.Y(normal), normal.GetNormal(), new Vector3d(0, 0, 0)).Inverse();

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(new Vector3d(E(0, 0), E(1, 0), E(2, 0)), new Vector3d(E(0, 2), E(1, 2), E(2, 2)));
        public Vector3d Translation => new Vector3d(E(0, 3), E(1, 3), E(2, 3));

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var m = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r * 4 + c] = a.E(r, 0) * b.E(0, c) + a.E(r, 1) * b.E(1, c) + a.E(r, 2) * b.E(2, c) + a.E(r, 3) * b.E(3, c);
            return new Matrix3d(m);
        }
        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

        // Gauss-Jordan with partial pivoting; a singular matrix throws as the host does.
        internal Matrix3d Inverse()
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = E(r, c); a[r, r + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) throw new Autodesk.AutoCAD.Runtime.Exception("eNotInvertible");
                for (int k = 0; k < 8; k++) { double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; }
                double d = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c];
                    for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            var m = new double[16];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r * 4 + c] = a[r, c + 4];
            return new Matrix3d(m);
        }

        // Element-wise within the global point tolerance.
        public bool IsEqualTo(Matrix3d o)
        {
            for (int i = 0; i < 16; i++) if (Math.Abs(E(i / 4, i % 4) - o.E(i / 4, i % 4)) > Tolerance.Global.EqualPoint) return false;
            return true;
        }
        public override bool Equals(object o)
        {
            if (!(o is Matrix3d m)) return false;
            for (int i = 0; i < 16; i++) if (E(i / 4, i % 4) != m.E(i / 4, i % 4)) return false;
            return true;
        }
        public override int GetHashCode() { int h = 0; for (int i = 0; i < 16; i++) h = h * 31 + E(i / 4, i % 4).GetHashCode(); return h; }

        internal Point3d Apply(Point3d p)
        {
            double x = E(0, 0) * p.X + E(0, 1) * p.Y + E(0, 2) * p.Z + E(0, 3);
            double y = E(1, 0) * p.X + E(1, 1) * p.Y + E(1, 2) * p.Z + E(1, 3);
            double z = E(2, 0) * p.X + E(2, 1) * p.Y + E(2, 2) * p.Z + E(2, 3);
            double w = E(3, 0) * p.X + E(3, 1) * p.Y + E(3, 2) * p.Z + E(3, 3);
            return w == 1 || w == 0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
        }
        internal Vector3d ApplyLinear(Vector3d v) => new Vector3d(
            E(0, 0) * v.X + E(0, 1) * v.Y + E(0, 2) * v.Z,
            E(1, 0) * v.X + E(1, 1) * v.Y + E(1, 2) * v.Z,
            E(2, 0) * v.X + E(2, 1) * v.Y + E(2, 2) * v.Z);
        public override string ToString()
        {
            var parts = new string[4];
            for (int r = 0; r < 4; r++)
                parts[r] = string.Format(CultureInfo.InvariantCulture, "({0},{1},{2},{3})", E(r, 0), E(r, 1), E(r, 2), E(r, 3));
            return "(" + string.Join(",", parts) + ")";
        }
    }

    public struct Interval
    {
        /// <summary>
        /// The tolerance argument is ignored in this stub, while the host's Interval keeps it.
        /// </summary>
        public Interval(double lowerBound, double upperBound, double tolerance) { LowerBound = lowerBound; UpperBound = upperBound; }
        public double LowerBound { get; }
        public double UpperBound { get; }
    }

    public enum KnotParameterizationEnum { Chord, SqrtChord, Uniform, Custom }

    public class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _items = new List<Point3d>();
        public int Add(Point3d p) { _items.Add(p); return _items.Count - 1; }
        public int Count => _items.Count;
        public Point3d this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<Point3d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Point2dCollection : IEnumerable<Point2d>
    {
        private readonly List<Point2d> _items = new List<Point2d>();
        public int Add(Point2d p) { _items.Add(p); return _items.Count - 1; }
        public int Count => _items.Count;
        public Point2d this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<Point2d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class DoubleCollection
    {
        private readonly List<double> _items = new List<double>();
        public int Add(double d) { _items.Add(d); return _items.Count - 1; }
        /// <summary>
        /// Count and the indexer are internal here, whereas the host's DoubleCollection makes both
        /// public.
        /// </summary>
        internal int Count => _items.Count;
        internal double this[int i] { get => _items[i]; set => _items[i] = value; }
    }

    /// <summary>
    /// Has no members in this stub, unlike the host's IntegerCollection, which holds a list of
    /// integers.
    /// </summary>
    public class IntegerCollection { }

    public class Entity3d : Autodesk.AutoCAD.Runtime.RXObject { }

    public class Plane : Entity3d
    {
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        /// <summary>
        /// Internal in this stub, while the host's Plane exposes PointOnPlane publicly.
        /// </summary>
        internal Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
    }

    // A bounded curve parameterized over GetInterval(); subclasses give the point at a parameter.
    public abstract class Curve3d : Entity3d
    {
        internal abstract Point3d PointAt(double t);
        public abstract Interval GetInterval();
        public Point3d StartPoint => PointAt(GetInterval().LowerBound);
        public Point3d EndPoint => PointAt(GetInterval().UpperBound);
        public Point3d EvaluatePoint(double param) => PointAt(param);
        // numSample points evenly spaced in parameter, both ends included.
        public PointOnCurve3d[] GetSamplePoints(int numSample)
        {
            Interval iv = GetInterval();
            int n = Math.Max(numSample, 2);
            var r = new PointOnCurve3d[n];
            for (int i = 0; i < n; i++)
            {
                double t = iv.LowerBound + (iv.UpperBound - iv.LowerBound) * i / (n - 1);
                r[i] = new PointOnCurve3d(PointAt(t));
            }
            return r;
        }
    }

    public abstract class LinearEntity3d : Curve3d { }

    // Parameter 0 at the start point, 1 at the end point.
    public class LineSegment3d : LinearEntity3d
    {
        private readonly Point3d _p0, _p1;
        public LineSegment3d(Point3d start, Point3d end) { _p0 = start; _p1 = end; }
        internal override Point3d PointAt(double t) => _p0 + (_p1 - _p0) * t;
        public override Interval GetInterval() => new Interval(0, 1, 0);
    }

    // Parameter is the angle from ReferenceVector, counter-clockwise about Normal.
    public class CircularArc3d : Curve3d
    {
        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal.GetNormal(); Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
            // The reference vector is made perpendicular to the normal and of unit length.
            Vector3d r = referenceVector - Normal * referenceVector.DotProduct(Normal);
            ReferenceVector = r.IsZeroLength() ? Normal.GetPerpendicularVector() : r.GetNormal();
        }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public Vector3d ReferenceVector { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        internal override Point3d PointAt(double a) =>
            Center + ReferenceVector * (Radius * Math.Cos(a)) + Normal.CrossProduct(ReferenceVector) * (Radius * Math.Sin(a));
        public override Interval GetInterval() => new Interval(StartAngle, EndAngle, 0);
    }

    // A curve of the solid modeller, wrapping the Geometry curve it is equal to. The stand-in's Brep edges give
    // their native curves directly; src only unwraps this type.
    public class ExternalCurve3d : Curve3d
    {
        internal ExternalCurve3d(Curve3d nativeCurve) { NativeCurve = nativeCurve; }
        public bool IsNativeCurve => NativeCurve != null;
        public Curve3d NativeCurve { get; }
        internal override Point3d PointAt(double t) => NativeCurve.PointAt(t);
        public override Interval GetInterval() => NativeCurve.GetInterval();
    }

    // No edge of the stand-in's solids is elliptical; src only tests for this type.
    public abstract class EllipticalArc3d : Curve3d { }

    public class PointOnCurve3d
    {
        internal PointOnCurve3d(Point3d point) { Point = point; }
        public Point3d Point { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Geometry;

    // An axis-aligned box. new Extents3d() starts empty (min above max) so that AddPoint/AddExtents
    // give the box of what was added, as the host's default-constructed extents do.
    public struct Extents3d : IEquatable<Extents3d>
    {
        private Point3d _min, _max;
        public Extents3d() { _min = new Point3d(1e20, 1e20, 1e20); _max = new Point3d(-1e20, -1e20, -1e20); }
        public Extents3d(Point3d min, Point3d max) { _min = min; _max = max; }
        public Point3d MinPoint => _min;
        public Point3d MaxPoint => _max;
        public void AddPoint(Point3d p)
        {
            _min = new Point3d(Math.Min(_min.X, p.X), Math.Min(_min.Y, p.Y), Math.Min(_min.Z, p.Z));
            _max = new Point3d(Math.Max(_max.X, p.X), Math.Max(_max.Y, p.Y), Math.Max(_max.Z, p.Z));
        }
        public void AddExtents(Extents3d e)
        {
            if (e._min.X > e._max.X) return; // an empty box adds nothing
            AddPoint(e._min); AddPoint(e._max);
        }
        // The box of the eight transformed corners.
        public void TransformBy(Matrix3d m)
        {
            if (_min.X > _max.X) return;
            Point3d a = _min, b = _max;
            this = new Extents3d();
            for (int i = 0; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }
        public bool Equals(Extents3d o) => _min == o._min && _max == o._max;
        public override bool Equals(object o) => o is Extents3d e && Equals(e);
        public override int GetHashCode() => _min.GetHashCode() ^ (_max.GetHashCode() * 31);
        public static bool operator ==(Extents3d a, Extents3d b) => a.Equals(b);
        public static bool operator !=(Extents3d a, Extents3d b) => !a.Equals(b);
        public override string ToString() => "(" + _min + "," + _max + ")";
    }

    /// <summary>
    /// Empty in this stub, unlike the host's Extents2d, which has minimum and maximum points.
    /// </summary>
    public struct Extents2d { }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200 }

    public sealed class Color
    {
        private ColorMethod _method;
        private short _index;
        private byte _r, _g, _b;
        private Color() { }
        public static Color FromColorIndex(ColorMethod method, short index) => new Color { _method = method, _index = index };
        public static Color FromRgb(byte red, byte green, byte blue) => new Color { _method = ColorMethod.ByColor, _r = red, _g = green, _b = blue };
        internal ColorMethod ColorMethod => _method;
        public bool IsByBlock => _method == ColorMethod.ByBlock || (_method == ColorMethod.ByAci && _index == 0);
        public bool IsByLayer => _method == ColorMethod.ByLayer || (_method == ColorMethod.ByAci && _index == 256);
        // ByBlock is 0, ByLayer 256; a true colour gives its nearest ACI.
        public short ColorIndex =>
            _method == ColorMethod.ByBlock ? (short)0 : _method == ColorMethod.ByLayer ? (short)256 :
            _method == ColorMethod.ByColor ? NearestAci(_r, _g, _b) : _index;
        public override bool Equals(object o) => o is Color c && c._method == _method && c._index == _index && c._r == _r && c._g == _g && c._b == _b;
        public override int GetHashCode() => ((int)_method * 257 + _index) * 16777216 + (_r << 16 | _g << 8 | _b);
        public override string ToString() =>
            _method == ColorMethod.ByColor ? _r + "," + _g + "," + _b : IsByBlock ? "BYBLOCK" : IsByLayer ? "BYLAYER" : _index.ToString();

        // The standard ACI palette: 1-9 fixed, 10-249 in 24 hues of 15 degrees (5 shades, full and
        // half saturation), 250-255 greys.
        internal static void AciRgb(int i, out int r, out int g, out int b)
        {
            int[][] basic = { new[] { 0, 0, 0 }, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
                new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            int[] greys = { 51, 80, 105, 130, 190, 255 };
            if (i < 10) { r = basic[i][0]; g = basic[i][1]; b = basic[i][2]; return; }
            if (i >= 250) { r = g = b = greys[i - 250]; return; }
            double h = (i / 10 - 1) * 15.0, v = new[] { 255, 204, 153, 127, 76 }[(i % 10) / 2] / 255.0, s = i % 2 == 0 ? 1 : 0.5;
            Func<double, int> ch = n => { double k = (n + h / 60) % 6; return (int)Math.Round(255 * (v - v * s * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1)))); };
            r = ch(5); g = ch(3); b = ch(1);
        }
        private static short NearestAci(int r, int g, int b)
        {
            short best = 7; int bestD = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                AciRgb(i, out int ar, out int ag, out int ab);
                int d = (ar - r) * (ar - r) + (ag - g) * (ag - g) + (ab - b) * (ab - b);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        /// <summary>
        /// Internal in this stub, while the host's Transparency exposes Alpha publicly.
        /// </summary>
        internal byte Alpha { get; }
    }
}
