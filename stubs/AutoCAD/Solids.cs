// Stand-in for the CAD host's 3D solids (Solid3d, Surface, Solid3dMassProperties, BooleanOperationType) as a plain
// CSG model of boxes, frustums and extruded prisms, used by the plug-in in src/.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    /// <summary>
    /// Only Volume is filled in here; the host's mass properties also give centroid, moments and
    /// products of inertia, radii of gyration and principal axes and moments.
    /// </summary>
    public struct Solid3dMassProperties
    {
        internal Solid3dMassProperties(double volume) { Volume = volume; }
        public double Volume { get; }
    }

    /// <summary>
    /// An empty body, unlike the host's Surface, which carries surface geometry and its own
    /// creation and editing methods.
    /// </summary>
    public class Surface : Entity { }

    internal enum PartKind { Box, Frustum, Prism, Unite, Intersect, Subtract }

    // One entry of a solid's CSG program (postfix order). A primitive lives in the local frame M:
    // Box A×B×C centred on the origin; Frustum of height A along Z centred on the origin, base radii B (x) and
    // C (y), top x radius D; Prism: polygon Poly (x,y pairs) at z=0 to polygon Top at z=A.
    // An operator entry combines the two bodies before it. Entries are never changed once made (clones share them).
    [Serializable]
    internal sealed class SolidPart
    {
        public PartKind Kind;
        public Matrix3d M;
        public double A, B, C, D;
        public double[] Poly, Top;
        [NonSerialized] private Vector3d[] _f; // world axes X, Y, Z and the reciprocal rows
        [NonSerialized] private Point3d _o;

        internal bool IsPrim => Kind <= PartKind.Prism;
        internal bool IsCylinder => Kind == PartKind.Frustum && Math.Abs(B - C) < 1e-9 * B && Math.Abs(B - D) < 1e-9 * B;
        internal SolidPart Moved(Matrix3d m) => new SolidPart { Kind = Kind, M = m * M, A = A, B = B, C = C, D = D, Poly = Poly, Top = Top };

        internal Vector3d[] Frame
        {
            get
            {
                if (_f != null) return _f;
                Vector3d x = Vector3d.XAxis.TransformBy(M), y = Vector3d.YAxis.TransformBy(M), z = Vector3d.ZAxis.TransformBy(M);
                double det = x.DotProduct(y.CrossProduct(z));
                _o = Point3d.Origin.TransformBy(M);
                _f = new[] { x, y, z, y.CrossProduct(z) / det, z.CrossProduct(x) / det, x.CrossProduct(y) / det };
                return _f;
            }
        }
        internal Point3d Origin { get { var f = Frame; return _o; } }
        internal double Det { get { var f = Frame; return Math.Abs(f[0].DotProduct(f[1].CrossProduct(f[2]))); } }
        internal Point3d World(double x, double y, double z) { var f = Frame; return _o + f[0] * x + f[1] * y + f[2] * z; }
        internal double[] Local(Point3d p) { var f = Frame; Vector3d d = p - _o; return new[] { d.DotProduct(f[3]), d.DotProduct(f[4]), d.DotProduct(f[5]) }; }

        internal bool Contains(Point3d p)
        {
            double[] l = Local(p);
            const double e = 1e-9;
            switch (Kind)
            {
                case PartKind.Box:
                    return Math.Abs(l[0]) <= A / 2 + e && Math.Abs(l[1]) <= B / 2 + e && Math.Abs(l[2]) <= C / 2 + e;
                case PartKind.Frustum:
                    {
                        if (Math.Abs(l[2]) > A / 2 + e) return false;
                        double rx = B + (D - B) * (l[2] / A + 0.5), ry = rx * C / B;
                        if (rx <= 0) return false;
                        return (l[0] / rx) * (l[0] / rx) + (l[1] / ry) * (l[1] / ry) <= 1 + e;
                    }
                default:
                    if (l[2] < -e || l[2] > A + e) return false;
                    return InPolygon(Lerp(Poly, Top, l[2] / A), l[0], l[1]);
            }
        }

        internal double Volume()
        {
            switch (Kind)
            {
                case PartKind.Box: return A * B * C * Det;
                case PartKind.Frustum: return Math.PI * (C / B) * A * (B * B + B * D + D * D) / 3 * Det;
                default: return A / 6 * (Area(Poly) + 4 * Area(Lerp(Poly, Top, 0.5)) + Area(Top)) * Det; // Simpson: exact for offsets
            }
        }

        // Points whose box is this primitive's world extents (ellipses give their exact extents).
        internal void AddExtents(ref Extents3d ext)
        {
            if (Kind == PartKind.Box)
                for (int i = 0; i < 8; i++) ext.AddPoint(World((i & 1) == 0 ? -A / 2 : A / 2, (i & 2) == 0 ? -B / 2 : B / 2, (i & 4) == 0 ? -C / 2 : C / 2));
            else if (Kind == PartKind.Prism)
                for (int i = 0; i < Poly.Length; i += 2) { ext.AddPoint(World(Poly[i], Poly[i + 1], 0)); ext.AddPoint(World(Top[i], Top[i + 1], A)); }
            else
            {
                var f = Frame;
                for (int k = 0; k < 2; k++)
                {
                    double rx = k == 0 ? B : D, ry = rx * C / B;
                    Point3d c = World(0, 0, k == 0 ? -A / 2 : A / 2);
                    Vector3d u = f[0] * rx, v = f[1] * ry;
                    var h = new Vector3d(Math.Sqrt(u.X * u.X + v.X * v.X), Math.Sqrt(u.Y * u.Y + v.Y * v.Y), Math.Sqrt(u.Z * u.Z + v.Z * v.Z));
                    ext.AddPoint(c - h); ext.AddPoint(c + h);
                }
            }
        }

        internal static double[] Lerp(double[] a, double[] b, double t)
        {
            var r = new double[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = a[i] + (b[i] - a[i]) * t;
            return r;
        }
        internal static double Area(double[] p)
        {
            double s = 0;
            for (int i = 0, n = p.Length; i < n; i += 2) { int j = (i + 2) % n; s += p[i] * p[j + 1] - p[j] * p[i + 1]; }
            return s / 2;
        }
        internal static bool InPolygon(double[] p, double x, double y)
        {
            bool inside = false;
            for (int i = 0, n = p.Length, j = n - 2; i < n; j = i, i += 2)
                if ((p[i + 1] > y) != (p[j + 1] > y) && x < (p[j] - p[i]) * (y - p[i + 1]) / (p[j + 1] - p[i + 1]) + p[i]) inside = !inside;
            return inside;
        }
    }

    // A CSG tree read from the postfix program, with the world box of each node (operators: unite = union of
    // boxes, subtract = left box, intersect = overlap of boxes).
    internal sealed class CsgNode
    {
        internal SolidPart P;
        internal PartKind Op;
        internal CsgNode L, R;
        internal Extents3d Box;

        internal static CsgNode Parse(List<SolidPart> parts)
        {
            var st = new Stack<CsgNode>();
            foreach (SolidPart p in parts)
            {
                var n = new CsgNode { Op = p.Kind, Box = new Extents3d() };
                if (p.IsPrim) { n.P = p; p.AddExtents(ref n.Box); }
                else
                {
                    n.R = st.Pop(); n.L = st.Pop();
                    n.Box = n.L.Box;
                    if (n.Op == PartKind.Unite) n.Box.AddExtents(n.R.Box);
                    else if (n.Op == PartKind.Intersect) n.Box = Overlap(n.L.Box, n.R.Box);
                }
                st.Push(n);
            }
            return st.Count == 0 ? null : st.Pop();
        }

        internal static Extents3d Overlap(Extents3d a, Extents3d b) => new Extents3d(
            new Point3d(Math.Max(a.MinPoint.X, b.MinPoint.X), Math.Max(a.MinPoint.Y, b.MinPoint.Y), Math.Max(a.MinPoint.Z, b.MinPoint.Z)),
            new Point3d(Math.Min(a.MaxPoint.X, b.MaxPoint.X), Math.Min(a.MaxPoint.Y, b.MaxPoint.Y), Math.Min(a.MaxPoint.Z, b.MaxPoint.Z)));

        // skip: a subtracted cylinder that is skipped (Brep treats drilled holes separately); null skips nothing.
        internal bool Contains(Point3d p, Func<SolidPart, bool> skip = null)
        {
            if (P != null) return P.Contains(p);
            bool l = L.Contains(p, skip);
            switch (Op)
            {
                case PartKind.Unite: return l || R.Contains(p, skip);
                case PartKind.Intersect: return l && R.Contains(p, skip);
                default: return l && (R.P != null && skip != null && skip(R.P) || !R.Contains(p, skip));
            }
        }

        internal IEnumerable<(SolidPart part, bool negative)> Leaves(bool negative = false)
        {
            if (P != null) { yield return (P, negative); yield break; }
            foreach (var x in L.Leaves(negative)) yield return x;
            foreach (var x in R.Leaves(Op == PartKind.Subtract ? !negative : negative)) yield return x;
        }

        // Volume of the common part of the given bodies, by inclusion-exclusion over the operators down to
        // primitives; sets of parallel boxes and coaxial cylinders are exact, anything else is integrated on a grid.
        internal static double CommonVolume(List<CsgNode> ns, ref int budget)
        {
            Extents3d bb = ns[0].Box;
            foreach (CsgNode n in ns) bb = Overlap(bb, n.Box);
            Vector3d size = bb.MaxPoint - bb.MinPoint;
            if (size.X <= 1e-9 || size.Y <= 1e-9 || size.Z <= 1e-9) return 0;
            int k = ns.FindIndex(n => n.P == null);
            if (k < 0 || --budget < 0)
            {
                double v = k < 0 ? ExactVolume(ns) : double.NaN;
                return double.IsNaN(v) ? GridVolume(ns, bb) : v;
            }
            CsgNode c = ns[k];
            var rest = new List<CsgNode>(ns);
            rest.RemoveAt(k);
            List<CsgNode> With(params CsgNode[] a) { var r = new List<CsgNode>(rest); r.AddRange(a); return r; }
            double both = CommonVolume(With(c.L, c.R), ref budget);
            if (c.Op == PartKind.Intersect) return both;
            double left = CommonVolume(With(c.L), ref budget);
            if (c.Op == PartKind.Subtract) return left - both;
            return left + CommonVolume(With(c.R), ref budget) - both;
        }

        private static double GridVolume(List<CsgNode> ns, Extents3d bb)
        {
            const int N = 40;
            Vector3d d = (bb.MaxPoint - bb.MinPoint) / N;
            int hits = 0;
            for (int i = 0; i < N; i++)
                for (int j = 0; j < N; j++)
                    for (int k = 0; k < N; k++)
                    {
                        var p = bb.MinPoint + new Vector3d(d.X * (i + 0.5), d.Y * (j + 0.5), d.Z * (k + 0.5));
                        if (ns.TrueForAll(n => n.Contains(p))) hits++;
                    }
            return hits * d.X * d.Y * d.Z;
        }

        // Boxes with axes parallel to the first box's, and cylinders along one shared axis line; NaN otherwise.
        private static double ExactVolume(List<CsgNode> ns)
        {
            if (ns.Count == 1) return ns[0].P.Volume();
            SolidPart f = ns.Find(n => n.P.Kind == PartKind.Box)?.P ?? ns.Find(n => n.P.IsCylinder)?.P;
            if (f == null) return double.NaN;
            Vector3d[] fa = f.Frame;
            double s = fa[0].Length;
            if (Math.Abs(fa[1].Length - s) > 1e-9 * s || Math.Abs(fa[2].Length - s) > 1e-9 * s) return double.NaN;
            double[] lo = { double.MinValue, double.MinValue, double.MinValue }, hi = { double.MaxValue, double.MaxValue, double.MaxValue };
            int ax = -1;
            double cu = 0, cv = 0, r = double.MaxValue;
            foreach (CsgNode n in ns)
            {
                SolidPart q = n.P;
                Vector3d[] qa = q.Frame;
                if (q.Kind == PartKind.Box)
                {
                    for (int i = 0; i < 3; i++) if (AxisOf(fa, qa[i]) < 0) return double.NaN;
                    double[] q0 = new double[3], q1 = new double[3];
                    for (int c = 0; c < 8; c++)
                    {
                        double[] l = f.Local(q.World((c & 1) == 0 ? -q.A / 2 : q.A / 2, (c & 2) == 0 ? -q.B / 2 : q.B / 2, (c & 4) == 0 ? -q.C / 2 : q.C / 2));
                        for (int i = 0; i < 3; i++)
                        {
                            if (c == 0 || l[i] < q0[i]) q0[i] = l[i];
                            if (c == 0 || l[i] > q1[i]) q1[i] = l[i];
                        }
                    }
                    for (int i = 0; i < 3; i++) { lo[i] = Math.Max(lo[i], q0[i]); hi[i] = Math.Min(hi[i], q1[i]); }
                }
                else if (q.IsCylinder && Math.Abs(qa[0].Length - qa[1].Length) <= 1e-9 * qa[0].Length)
                {
                    int k = AxisOf(fa, qa[2]);
                    if (k < 0) return double.NaN;
                    double[] a = f.Local(q.World(0, 0, -q.A / 2)), b = f.Local(q.World(0, 0, q.A / 2));
                    double ql = qa[0].Length * q.B / s, u = a[(k + 1) % 3], v = a[(k + 2) % 3];
                    if (ax >= 0 && (ax != k || Math.Abs(u - cu) > 1e-7 * s || Math.Abs(v - cv) > 1e-7 * s)) return double.NaN;
                    ax = k; cu = u; cv = v; r = Math.Min(r, ql);
                    lo[k] = Math.Max(lo[k], Math.Min(a[k], b[k])); hi[k] = Math.Min(hi[k], Math.Max(a[k], b[k]));
                }
                else return double.NaN;
            }
            for (int i = 0; i < 3; i++) if (hi[i] <= lo[i]) return 0;
            double vol;
            if (ax < 0) vol = (hi[0] - lo[0]) * (hi[1] - lo[1]) * (hi[2] - lo[2]);
            else
            {
                int a1 = (ax + 1) % 3, a2 = (ax + 2) % 3;
                vol = (hi[ax] - lo[ax]) * (Quad(lo[a1] - cu, lo[a2] - cv, r) - Quad(hi[a1] - cu, lo[a2] - cv, r)
                    - Quad(lo[a1] - cu, hi[a2] - cv, r) + Quad(hi[a1] - cu, hi[a2] - cv, r));
            }
            return vol * s * s * s;
        }
        private static int AxisOf(Vector3d[] fa, Vector3d w)
        {
            for (int i = 0; i < 3; i++)
                if (Math.Abs(fa[i].DotProduct(w)) >= (1 - 1e-9) * fa[i].Length * w.Length) return i;
            return -1;
        }

        // Area of the disc of radius r at the origin with X >= x and Y >= y (the quadrant beyond a corner).
        private static double Quad(double x, double y, double r)
        {
            x = Math.Max(-r, Math.Min(r, x)); y = Math.Max(-r, Math.Min(r, y));
            // Integral over X in [x, r] of the chord length above y: P is the antiderivative of sqrt(r²-X²).
            Func<double, double> P = t => { t = Math.Max(-r, Math.Min(r, t)); return (t * Math.Sqrt(r * r - t * t) + r * r * Math.Asin(t / r)) / 2; };
            double w = Math.Sqrt(r * r - y * y);
            // For |X| <= w the chord above y is sqrt(..) - y; outside it is the full chord when y < 0, else none.
            double inner = P(w) - P(Math.Max(x, -w)) - y * Math.Max(0, w - Math.Max(x, -w));
            if (x > w) inner = 0;
            double outer = y < 0 ? 2 * (P(r) - P(Math.Max(x, w))) + (x < -w ? 2 * (P(-w) - P(x)) : 0) : 0;
            return inner + outer;
        }
    }

    /// <summary>
    /// Only CreateBox, CreateFrustum and Extrude make geometry here; the host's Solid3d also offers
    /// CreateSphere, CreateTorus, CreateWedge, CreatePyramid, CreateRevolvedSolid,
    /// CreateSweptSolid, CreateLoftedSolid and CreateExtrudedSolid, which this stub lacks.
    /// </summary>
    public class Solid3d : Entity
    {
        // The solid's CSG program in postfix order; empty for a null solid. Replaced, never edited in place,
        // because a memberwise clone shares the list.
        internal List<SolidPart> Parts = new List<SolidPart>();

        public Solid3d() { }

        public bool IsNull => Parts.Count == 0;

        internal CsgNode Tree() => CsgNode.Parse(Parts);

        public void CreateBox(double xLen, double yLen, double zLen)
        {
            AssertWrite();
            // Bad input throws ArgumentException with the status name as its message, whereas the
            // host raises its errors as Autodesk.AutoCAD.Runtime.Exception carrying an
            // ErrorStatus, so a catch written for the host's exception type does not see failures
            // from this stub.
            if (!(xLen > 0 && yLen > 0 && zLen > 0)) throw new ArgumentException("eInvalidInput");
            Parts = new List<SolidPart> { new SolidPart { Kind = PartKind.Box, M = Matrix3d.Identity, A = xLen, B = yLen, C = zLen } };
        }

        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            AssertWrite();
            if (!(height > 0 && xRadius > 0 && yRadius > 0 && topXRadius >= 0)) throw new ArgumentException("eInvalidInput");
            Parts = new List<SolidPart> { new SolidPart { Kind = PartKind.Frustum, M = Matrix3d.Identity, A = height, B = xRadius, C = yRadius, D = topXRadius } };
        }

        // Extrudes the region's outer boundary along its normal (opposite for a negative height); a positive taper
        // angle draws the top in. A right-angled four-sided profile without taper becomes a box.
        public void Extrude(Region region, double height, double taperAngle)
        {
            AssertWrite();
            var pts = new List<Point3d>();
            // Only the region's outline points are read, so a region with inner loops extrudes
            // here without its holes, unlike the host's Extrude, which keeps every loop of the
            // region.
            foreach (Point3d p in region.Outline) if (pts.Count == 0 || p.DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(p);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-9) pts.RemoveAt(pts.Count - 1);
            for (int i = 0; i < pts.Count && pts.Count > 3;) // points in the middle of a straight run add nothing
            {
                Vector3d u = pts[i] - pts[(i + pts.Count - 1) % pts.Count], v = pts[(i + 1) % pts.Count] - pts[i];
                if (u.CrossProduct(v).Length <= 1e-9 * u.Length * v.Length && u.DotProduct(v) > 0) pts.RemoveAt(i); else i++;
            }
            if (pts.Count < 3 || height == 0 || region.Normal.Length < 1e-12) throw new ArgumentException("eInvalidInput");
            Vector3d z = (height < 0 ? region.Normal.Negate() : region.Normal).GetNormal(), x = pts[1] - pts[0];
            x = (x - z * x.DotProduct(z)).GetNormal();
            Vector3d y = z.CrossProduct(x);
            double h = Math.Abs(height);
            var poly = new double[pts.Count * 2];
            for (int i = 0; i < pts.Count; i++) { poly[2 * i] = (pts[i] - pts[0]).DotProduct(x); poly[2 * i + 1] = (pts[i] - pts[0]).DotProduct(y); }
            if (SolidPart.Area(poly) < 0)
                for (int i = 0, j = poly.Length - 2; i < j; i += 2, j -= 2)
                {
                    double tx = poly[i], ty = poly[i + 1];
                    poly[i] = poly[j]; poly[i + 1] = poly[j + 1]; poly[j] = tx; poly[j + 1] = ty;
                }
            Matrix3d frame = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, pts[0], x, y, z);
            if (taperAngle == 0 && pts.Count == 4 && IsRectangle(poly))
            {
                double ex = poly[2] - poly[0], ey = poly[3] - poly[1], len = Math.Sqrt(ex * ex + ey * ey);
                double fx = poly[4] - poly[2], fy = poly[5] - poly[3];
                Vector3d bx = (x * ex + y * ey) / len;
                Point3d c = pts[0] + ((pts[2] - pts[0]) / 2) + z * (h / 2);
                Parts = new List<SolidPart> { new SolidPart { Kind = PartKind.Box, A = len, B = Math.Sqrt(fx * fx + fy * fy), C = h,
                    M = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, c, bx, z.CrossProduct(bx), z) } };
                return;
            }
            // Each top vertex moves in along the bisector so that every edge is offset by h·tan(taper).
            double d = h * Math.Tan(taperAngle);
            var top = new double[poly.Length];
            int m = poly.Length;
            for (int i = 0; i < m; i += 2)
            {
                int p = (i - 2 + m) % m, q = (i + 2) % m;
                double[] n0 = InNormal(poly[p], poly[p + 1], poly[i], poly[i + 1]), n1 = InNormal(poly[i], poly[i + 1], poly[q], poly[q + 1]);
                double k = d / (1 + n0[0] * n1[0] + n0[1] * n1[1]);
                top[i] = poly[i] + (n0[0] + n1[0]) * k; top[i + 1] = poly[i + 1] + (n0[1] + n1[1]) * k;
            }
            Parts = new List<SolidPart> { new SolidPart { Kind = PartKind.Prism, M = frame, A = h, Poly = poly, Top = top } };
        }

        private static double[] InNormal(double x0, double y0, double x1, double y1)
        {
            double dx = x1 - x0, dy = y1 - y0, l = Math.Sqrt(dx * dx + dy * dy);
            return new[] { -dy / l, dx / l };
        }

        private static bool IsRectangle(double[] p)
        {
            for (int i = 0; i < 8; i += 2)
            {
                int j = (i + 2) % 8, k = (i + 4) % 8;
                double ax = p[j] - p[i], ay = p[j + 1] - p[i + 1], bx = p[k] - p[j], by = p[k + 1] - p[j + 1];
                if (Math.Abs(ax * bx + ay * by) > 1e-9 * (ax * ax + ay * ay + bx * bx + by * by)) return false;
            }
            return true;
        }

        // The other solid is emptied, as the host does. A result with no volume left is a null solid.
        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            AssertWrite();
            if (solid == null || solid == this) throw new ArgumentException("eInvalidInput");
            if (solid.IsNull) return;
            if (IsNull)
            {
                if (operation == BooleanOperationType.BoolUnite) Parts = solid.Parts;
            }
            else
            {
                var parts = new List<SolidPart>(Parts);
                parts.AddRange(solid.Parts);
                parts.Add(new SolidPart { Kind = operation == BooleanOperationType.BoolUnite ? PartKind.Unite
                    : operation == BooleanOperationType.BoolIntersect ? PartKind.Intersect : PartKind.Subtract, M = Matrix3d.Identity });
                Parts = parts;
                if (Volume() <= 1e-9) Parts = new List<SolidPart>();
            }
            solid.Parts = new List<SolidPart>();
        }

        // True when the two solids share volume (touching faces do not count).
        public bool CheckInterference(Solid3d otherSolid)
        {
            // Interference is judged by a shared volume above 1e-6 from CommonVolume; where that
            // falls back to its 40×40×40 sample grid, the answer is an estimate rather than the
            // host's geometric test.
            if (otherSolid == null || IsNull || otherSolid.IsNull) return false;
            int budget = 20000;
            return CsgNode.CommonVolume(new List<CsgNode> { Tree(), otherSolid.Tree() }, ref budget) > 1e-6;
        }

        internal double Volume()
        {
            if (IsNull) return 0;
            int budget = 20000;
            return Math.Max(0, CsgNode.CommonVolume(new List<CsgNode> { Tree() }, ref budget));
        }

        /// <summary>
        /// The volume comes from CommonVolume, which is exact only for sets of parallel boxes and
        /// coaxial cylinders and otherwise counts grid samples, so it can differ from the host's
        /// value for the same shape.
        /// </summary>
        public Solid3dMassProperties MassProperties => new Solid3dMassProperties(Volume());

        // Replaces this solid's geometry with a copy of the source solid's.
        public void CopyFrom(Autodesk.AutoCAD.Runtime.RXObject source)
        {
            AssertWrite();
            if (!(source is Solid3d s)) throw new ArgumentException("eWrongObjectType");
            Parts = s.Parts;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWrite();
            Parts = Parts.ConvertAll(p => p.IsPrim ? p.Moved(transform) : p);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                // An empty solid or an inverted box throws InvalidOperationException here, where
                // the host reports eInvalidExtents as Autodesk.AutoCAD.Runtime.Exception; the box
                // is also the CSG node box, which for a subtraction keeps the whole left box and
                // can be larger than the solid.
                if (IsNull) throw new InvalidOperationException("eInvalidExtents");
                Extents3d e = Tree().Box;
                if (e.MinPoint.X > e.MaxPoint.X || e.MinPoint.Y > e.MaxPoint.Y || e.MinPoint.Z > e.MaxPoint.Z) throw new InvalidOperationException("eInvalidExtents");
                return e;
            }
        }
    }
}
