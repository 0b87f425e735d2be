// Stand-in for the CAD host's Autodesk.AutoCAD.DatabaseServices entities (Entity, curves, block references, hatches,
// regions, 2D solids, wipeouts) with real geometry, used by the plug-in in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Models drawing entities with working geometry. Lines, circles, arcs, polylines and 3D
    /// polylines reduce themselves to lists of Prim pieces, which are straight segments or circular
    /// arcs; ellipses and splines are cut into many chords. Extents, intersections, nearest points,
    /// distances along a curve and splitting are all computed from those pieces. For ellipses and
    /// splines, IntersectWith and ClosestParam refine each chord result back onto the exact curve.
    /// Entity keeps layer and linetype both as a name and as an id, resolving one from the other
    /// through the entity's own database or else the working one. Transforms of planar entities go
    /// through the Ocs helpers, which rebuild the normal, the mirroring and the scale from the
    /// transformed plane axes.
    /// </summary>
    public enum Intersect { OnBothOperands = 0 }
    public enum Poly3dType { SimplePoly = 0 }
    [Flags] public enum HatchLoopTypes { Polyline = 2 }
    public enum HatchPatternType { PreDefined = 1 }
    public enum OrthographicView { NonOrthoView = 0, TopView = 1, BottomView = 2, FrontView = 3, BackView = 4, LeftView = 5, RightView = 6 }

    public class Entity : DBObject
    {
        string _layer = "0"; ObjectId _layerId;
        string _linetype = "ByLayer"; ObjectId _linetypeId;
        Color _color;
        double _ltScale = 1.0;
        LineWeight _lineWeight = LineWeight.ByLayer;
        bool _visible = true;
        Transparency _transparency;

        internal static Autodesk.AutoCAD.Runtime.Exception Err(string status) => new Autodesk.AutoCAD.Runtime.Exception(status);

        // The database used to resolve symbol names: the entity's own, else the working one.
        internal Database Db { get { Database d = null; try { d = Database; } catch { } return d ?? HostApplicationServices.WorkingDatabase; } }

        internal static string NameOf(ObjectId id)
        {
            if (id.IsNull) return null;
            try { return (id.GetObject(OpenMode.ForRead) as SymbolTableRecord)?.Name; } catch { return null; }
        }

        internal static ObjectId Lookup(ObjectId tableId, string name)
        {
            try
            {
                var t = tableId.GetObject(OpenMode.ForRead) as SymbolTable;
                if (t != null && !string.IsNullOrEmpty(name) && t.Has(name)) return t[name];
            }
            catch { }
            return ObjectId.Null;
        }

        public string Layer
        {
            get => NameOf(_layerId) ?? _layer;
            // A name with no matching layer record is kept as given, with a null id. AutoCAD
            // instead rejects a layer name that is not in the layer table, with eKeyNotFound.
            set { _layer = value; var db = Db; _layerId = db == null ? ObjectId.Null : Lookup(db.LayerTableId, value); }
        }
        public ObjectId LayerId
        {
            get { if (_layerId.IsNull) { var db = Db; if (db != null) _layerId = Lookup(db.LayerTableId, _layer); } return _layerId; }
            set { _layerId = value; _layer = NameOf(value) ?? _layer; }
        }
        public string Linetype
        {
            get => NameOf(_linetypeId) ?? _linetype;
            set { _linetype = value; var db = Db; _linetypeId = db == null ? ObjectId.Null : Lookup(db.LinetypeTableId, value); }
        }
        public ObjectId LinetypeId
        {
            get { if (_linetypeId.IsNull) { var db = Db; if (db != null) _linetypeId = Lookup(db.LinetypeTableId, _linetype); } return _linetypeId; }
            set { _linetypeId = value; _linetype = NameOf(value) ?? _linetype; }
        }
        public Color Color
        {
            get => _color ?? Color.FromColorIndex(ColorMethod.ByLayer, 256);
            set => _color = value;
        }
        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => _color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }
        public double LinetypeScale { get => _ltScale; set => _ltScale = value; }
        public LineWeight LineWeight { get => _lineWeight; set => _lineWeight = value; }
        public bool Visible { get => _visible; set => _visible = value; }
        public Transparency Transparency { get => _transparency; set => _transparency = value; }

        public void RecordGraphicsModified(bool setModified) { } // no display to refresh
        public virtual Extents3d GeometricExtents => throw Err("eInvalidExtents");
        public virtual void TransformBy(Matrix3d transform) => throw Err("eNotApplicable");
        public virtual void Explode(DBObjectCollection entitySet) => throw Err("eNotApplicable");

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var c = (Entity)Clone();
            c.TransformBy(transform);
            return c;
        }

        public void SetDatabaseDefaults(Database db)
        {
            _color = null; _linetype = "ByLayer"; _ltScale = 1.0; _lineWeight = LineWeight.ByLayer; _visible = true;
            _layer = "0"; _layerId = ObjectId.Null; _linetypeId = ObjectId.Null;
            if (db == null) return;
            _layerId = Lookup(db.LayerTableId, "0");
            _linetypeId = Lookup(db.LinetypeTableId, "ByLayer");
            SetDefaults(db);
        }
        internal virtual void SetDefaults(Database db) { }

        internal void CopyPropsFrom(Entity e)
        {
            _layer = e._layer; _layerId = e._layerId; _linetype = e._linetype; _linetypeId = e._linetypeId; _color = e._color;
            _ltScale = e._ltScale; _lineWeight = e._lineWeight; _visible = e._visible; _transparency = e._transparency;
        }

        // Curve/curve intersections (lines, arcs, and fine approximations refined onto ellipses and splines).
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            // intersectType and both graphic-system markers are ignored. Only points lying on both
            // curves as drawn are returned. AutoCAD's ExtendThis, ExtendArgument and ExtendBoth
            // modes also intersect the curves' extensions.
            var a = this as Curve; var b = entityPointer as Curve;
            if (a == null || b == null) throw Err("eNotApplicable");
            var found = new List<Point3d>();
            foreach (var pa in a.Prims(256))
                foreach (var pb in b.Prims(256))
                    foreach (var p0 in Prim.Cross(pa, pb))
                    {
                        var p = p0;
                        if (a.Approx || b.Approx)
                            for (int k = 0; k < 200; k++)
                            {
                                var q = a.Near(b.Near(p));
                                bool done = q.DistanceTo(p) < 1e-12 * (1 + p.GetAsVector().Length);
                                p = q;
                                if (done) break;
                            }
                        if (!found.Exists(f => f.DistanceTo(p) < 1e-8 * (1 + p.GetAsVector().Length))) found.Add(p);
                    }
            foreach (var p in found) points.Add(p);
        }
    }

    // Axis-aligned box accumulated from points.
    internal struct Box
    {
        double x0, y0, z0, x1, y1, z1; bool any;
        public void Add(Point3d p)
        {
            if (!any) { x0 = x1 = p.X; y0 = y1 = p.Y; z0 = z1 = p.Z; any = true; return; }
            x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
            x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
        }
        public void Add(Extents3d e) { Add(e.MinPoint); Add(e.MaxPoint); }
        public Extents3d Ext => any ? new Extents3d(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) : throw Entity.Err("eInvalidExtents");
    }

    // Plane helpers: the arbitrary-axis algorithm (OCS) and how a transform acts on a plane.
    internal static class Ocs
    {
        public static Vector3d X(Vector3d n)
        {
            n = n.GetNormal();
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return ax.GetNormal();
        }
        public static Vector3d Y(Vector3d n) => n.GetNormal().CrossProduct(X(n));
        public static Point3d ToWcs(double x, double y, double z, Vector3d n) => Point3d.Origin + X(n) * x + Y(n) * y + n.GetNormal() * z;
        public static Point3d ToOcs(Point3d p, Vector3d n) { var v = p.GetAsVector(); return new Point3d(v.DotProduct(X(n)), v.DotProduct(Y(n)), v.DotProduct(n.GetNormal())); }
        public static double Angle(Vector3d v, Vector3d n) => Norm(Math.Atan2(v.DotProduct(Y(n)), v.DotProduct(X(n))));
        public static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        public static Vector3d Dir(double ang, Vector3d n) => X(n) * Math.Cos(ang) + Y(n) * Math.Sin(ang);
        // New normal (kept on the side of the transformed normal), whether the plane is mirrored, and the linear scale.
        public static Vector3d Xform(Matrix3d m, Vector3d n, out bool mirror, out double scale)
        {
            var mu = X(n).TransformBy(m); var mv = Y(n).TransformBy(m);
            var c = mu.CrossProduct(mv);
            mirror = c.DotProduct(n.TransformBy(m)) < 0;
            scale = Math.Sqrt(c.Length);
            return (mirror ? c.Negate() : c).GetNormal();
        }
        public static bool Uniform(Matrix3d m, Vector3d n)
        {
            var mu = X(n).TransformBy(m); var mv = Y(n).TransformBy(m);
            double l = Math.Max(mu.Length, mv.Length);
            return Math.Abs(mu.Length - mv.Length) <= 1e-9 * l && Math.Abs(mu.DotProduct(mv)) <= 1e-9 * l * l;
        }
    }

    // A piece of a curve: a segment A-B or a circular arc C + R(cos a U + sin a V), a in [0, Sw]; parameters P0..P1 linear in it.
    internal sealed class Prim
    {
        public bool IsArc; public Point3d A, B, C; public Vector3d U, V; public double R, Sw, P0, P1;
        public static Prim Seg(Point3d a, Point3d b, double p0, double p1) => new Prim { A = a, B = b, P0 = p0, P1 = p1 };
        public static Prim Arc(Point3d c, Vector3d u, Vector3d v, double r, double sw, double p0, double p1) =>
            new Prim { IsArc = true, C = c, U = u, V = v, R = r, Sw = sw, P0 = p0, P1 = p1, A = c + (u * r), B = c + (u * Math.Cos(sw) + v * Math.Sin(sw)) * r };
        public Vector3d N => U.CrossProduct(V);
        public double Len => IsArc ? R * Sw : A.DistanceTo(B);
        public Point3d At(double f) => IsArc ? C + (U * Math.Cos(f * Sw) + V * Math.Sin(f * Sw)) * R : A + (B - A) * f;
        public double ParamAt(double f) => P0 + (P1 - P0) * f;
        public double Frac(double t) => P1 == P0 ? 0 : Math.Max(0, Math.Min(1, (t - P0) / (P1 - P0)));

        // Fraction of the nearest point.
        public double Closest(Point3d p)
        {
            if (!IsArc)
            {
                var d = B - A; double l2 = d.DotProduct(d);
                return l2 < 1e-300 ? 0 : Math.Max(0, Math.Min(1, (p - A).DotProduct(d) / l2));
            }
            var q = p - C; double x = q.DotProduct(U), y = q.DotProduct(V);
            if (Math.Abs(x) + Math.Abs(y) < 1e-300) return 0;
            double a = Ocs.Norm(Math.Atan2(y, x));
            if (a <= Sw) return a / Sw;
            return At(1).DistanceTo(p) < At(0).DistanceTo(p) ? 1 : 0;
        }

        // Fraction of a point known to lie on the full circle, or -1 when outside the arc.
        double ArcFrac(Point3d p)
        {
            var q = p - C; double a = Ocs.Norm(Math.Atan2(q.DotProduct(V), q.DotProduct(U)));
            double tol = 1e-9 * Math.Max(1, Sw);
            if (a <= Sw + tol) return Math.Min(1, a / Sw);
            if (a >= 2 * Math.PI - tol) return 0;
            return -1;
        }

        public void AddTo(ref Box box)
        {
            box.Add(A); box.Add(B);
            if (!IsArc) return;
            for (int k = 0; k < 3; k++)
            {
                double uk = k == 0 ? U.X : k == 1 ? U.Y : U.Z, vk = k == 0 ? V.X : k == 1 ? V.Y : V.Z;
                double a0 = Math.Atan2(vk, uk);
                for (int s = 0; s < 2; s++)
                {
                    double a = Ocs.Norm(a0 + s * Math.PI);
                    if (a <= Sw) box.Add(At(a / Sw));
                }
            }
        }

        static double Tol(Point3d p) => 1e-8 * (1 + p.GetAsVector().Length);

        // Parameters t on the line A + d t (unbounded) where it meets this arc's full circle.
        List<double> LineCircle(Point3d a, Vector3d d)
        {
            var res = new List<double>(); var n = N;
            double den = d.DotProduct(n);
            double dist = (a - C).DotProduct(n);
            if (Math.Abs(den) > 1e-12 * d.Length)
            {
                double t = -dist / den; var p = a + d * t;
                if (Math.Abs(p.DistanceTo(C) - R) <= Tol(p) + 1e-9 * R) res.Add(t);
                return res;
            }
            if (Math.Abs(dist) > Tol(a)) return res;
            var w = a - C; double qa = d.DotProduct(d), qb = 2 * w.DotProduct(d), qc = w.DotProduct(w) - R * R;
            double disc = qb * qb - 4 * qa * qc;
            if (disc < -1e-12 * qb * qb - 1e-18) return res;
            if (disc <= 0) { res.Add(-qb / (2 * qa)); return res; }
            double sq = Math.Sqrt(disc);
            res.Add((-qb - sq) / (2 * qa)); res.Add((-qb + sq) / (2 * qa));
            return res;
        }

        public static List<Point3d> Cross(Prim a, Prim b)
        {
            var res = new List<Point3d>();
            if (!a.IsArc && !b.IsArc)
            {
                Vector3d d1 = a.B - a.A, d2 = b.B - b.A, r = a.A - b.A;
                double aa = d1.DotProduct(d1), bb = d1.DotProduct(d2), cc = d2.DotProduct(d2), dd = d1.DotProduct(r), ee = d2.DotProduct(r);
                double den = aa * cc - bb * bb;
                if (den <= 1e-14 * aa * cc) return res; // parallel or degenerate
                double s = (bb * ee - cc * dd) / den, t = (aa * ee - bb * dd) / den;
                const double e = 1e-10;
                if (s < -e || s > 1 + e || t < -e || t > 1 + e) return res;
                Point3d p = a.A + d1 * s, q = b.A + d2 * t;
                if (p.DistanceTo(q) <= Tol(p)) res.Add(p);
                return res;
            }
            if (!a.IsArc || !b.IsArc)
            {
                Prim ln = a.IsArc ? b : a, arc = a.IsArc ? a : b;
                foreach (double t in arc.LineCircle(ln.A, ln.B - ln.A))
                    if (t >= -1e-10 && t <= 1 + 1e-10) { var p = ln.A + (ln.B - ln.A) * t; if (arc.ArcFrac(p) >= 0) res.Add(p); }
                return res;
            }
            Vector3d n1 = a.N, n2 = b.N, l = n1.CrossProduct(n2);
            if (l.Length < 1e-10)
            {
                if (Math.Abs((b.C - a.C).DotProduct(n1)) > Tol(a.C)) return res;
                var dv = b.C - a.C; double d = dv.Length;
                if (d < 1e-12 || d > a.R + b.R + Tol(a.C) || d < Math.Abs(a.R - b.R) - Tol(a.C)) return res;
                var e = dv * (1 / d); double x = (a.R * a.R - b.R * b.R + d * d) / (2 * d), h = Math.Sqrt(Math.Max(0, a.R * a.R - x * x));
                var m = a.C + e * x; var side = n1.CrossProduct(e);
                var cands = h < 1e-12 ? new[] { m } : new[] { m + side * h, m - side * h };
                foreach (var p in cands) if (a.ArcFrac(p) >= 0 && b.ArcFrac(p) >= 0) res.Add(p);
                return res;
            }
            // Non-parallel planes: the planes' common line against the first circle, then checked on the second.
            double h1 = a.C.GetAsVector().DotProduct(n1), h2 = b.C.GetAsVector().DotProduct(n2), c12 = n1.DotProduct(n2);
            double det = 1 - c12 * c12;
            var x0 = Point3d.Origin + n1 * ((h1 - h2 * c12) / det) + n2 * ((h2 - h1 * c12) / det);
            foreach (double t in a.LineCircle(x0, l))
            {
                var p = x0 + l * t;
                if (Math.Abs(p.DistanceTo(b.C) - b.R) <= Tol(p) + 1e-9 * b.R && a.ArcFrac(p) >= 0 && b.ArcFrac(p) >= 0) res.Add(p);
            }
            return res;
        }
    }

    public class Curve : Entity
    {
        protected Curve() { }
        // The curve as pieces; curves that are not made of lines and arcs give q segments (Approx).
        internal virtual List<Prim> Prims(int q) => throw Err("eNotApplicable");
        internal virtual bool Approx => false;
        internal virtual bool IsClosed => false;
        internal virtual Point3d Eval(double t)
        {
            var ps = Prims(64);
            if (ps.Count == 0) throw Err("eDegenerateGeometry");
            var pr = ps.Find(x => t <= x.P1) ?? ps[ps.Count - 1];
            return pr.At(pr.Frac(t));
        }
        internal virtual Curve Sub(double t0, double t1) => throw Err("eNotApplicable");

        public virtual double StartParam => Prims(1)[0].P0;
        public virtual double EndParam { get { var ps = Prims(1); return ps[ps.Count - 1].P1; } }
        public virtual Point3d StartPoint { get => Eval(StartParam); set => throw Err("eNotApplicable"); }
        public virtual Point3d EndPoint { get => Eval(EndParam); set => throw Err("eNotApplicable"); }

        public override Extents3d GeometricExtents
        {
            get { var b = new Box(); foreach (var p in Prims(64)) p.AddTo(ref b); return b.Ext; }
        }

        // Parameter of the nearest point; for approximated curves refined on the exact curve by golden-section search.
        internal double ClosestParam(Point3d p)
        {
            var ps = Prims(256);
            if (ps.Count == 0) throw Err("eDegenerateGeometry");
            Prim best = null; double bf = 0, bd = double.MaxValue;
            foreach (var pr in ps) { double f = pr.Closest(p), d = pr.At(f).DistanceTo(p); if (d < bd) { bd = d; best = pr; bf = f; } }
            double t = best.ParamAt(bf);
            if (!Approx) return t;
            double step = best.P1 - best.P0, lo = Math.Max(StartParam, t - step), hi = Math.Min(EndParam, t + step);
            const double g = 0.6180339887498949;
            double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = Eval(x1).DistanceTo(p), f2 = Eval(x2).DistanceTo(p);
            for (int i = 0; i < 60; i++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = Eval(x1).DistanceTo(p); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = Eval(x2).DistanceTo(p); }
            }
            double tm = (lo + hi) / 2;
            return Eval(tm).DistanceTo(p) < bd ? tm : t;
        }
        internal Point3d Near(Point3d p) => Eval(ClosestParam(p));

        /// <summary>
        /// extend is ignored here, so a point beyond either end maps to the nearest end. AutoCAD
        /// extends the curve when extend is true; Line overrides this below and does extend.
        /// </summary>
        public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => Near(givenPoint);

        void CheckParam(double t)
        {
            double s = StartParam, e = EndParam, tol = 1e-9 * (1 + Math.Abs(s) + Math.Abs(e));
            if (t < s - tol || t > e + tol) throw Err("eInvalidInput");
        }
        public Point3d GetPointAtParameter(double value) { CheckParam(value); return Eval(value); }

        public double GetDistanceAtParameter(double value)
        {
            CheckParam(value);
            double d = 0;
            // For ellipses and splines, each piece is a chord. Distances and lengths here are
            // therefore sums of chords, slightly shorter than the exact arc length AutoCAD
            // reports.
            foreach (var pr in Prims(4096))
            {
                if (value >= pr.P1) { d += pr.Len; continue; }
                if (value > pr.P0) d += pr.Len * pr.Frac(value);
                break;
            }
            return d;
        }

        public Point3d GetPointAtDist(double value)
        {
            var ps = Prims(4096);
            double d = 0, tol = 1e-9 * (1 + Math.Abs(value));
            if (value < -tol) throw Err("eInvalidInput");
            foreach (var pr in ps)
            {
                double l = pr.Len;
                if (value <= d + l) return Eval(pr.ParamAt(l <= 0 ? 0 : Math.Max(0, (value - d) / l)));
                d += l;
            }
            if (value <= d + tol) return EndPoint;
            throw Err("eInvalidInput");
        }

        internal double Length => GetDistanceAtParameter(EndParam);

        // Pieces between the given points (their nearest parameters); a closed curve is split cyclically.
        public virtual DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            double s = StartParam, e = EndParam, per = e - s, tol = 1e-9 * (1 + Math.Abs(s) + Math.Abs(e));
            var ts = new List<double>();
            foreach (Point3d p in points) ts.Add(ClosestParam(p));
            ts.Sort();
            var u = new List<double>();
            foreach (var t in ts)
            {
                if (u.Count > 0 && t - u[u.Count - 1] <= tol) continue;
                if (!IsClosed && (t - s <= tol || e - t <= tol)) continue;
                u.Add(t);
            }
            if (IsClosed && u.Count > 1 && u[0] - s <= tol && e - u[u.Count - 1] <= tol) u.RemoveAt(u.Count - 1);
            var res = new DBObjectCollection();
            if (!IsClosed)
            {
                u.Insert(0, s); u.Add(e);
                if (u.Count == 2) { res.Add((DBObject)Clone()); return res; }
                for (int i = 0; i + 1 < u.Count; i++) res.Add(Sub(u[i], u[i + 1]));
                return res;
            }
            if (u.Count == 0) { res.Add((DBObject)Clone()); return res; }
            for (int i = 0; i < u.Count; i++) res.Add(Sub(u[i], i + 1 < u.Count ? u[i + 1] : u[0] + per));
            return res;
        }
    }

    public class Line : Curve
    {
        Point3d _s, _e;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _s = pointer1; _e = pointer2; }
        public override Point3d StartPoint { get => _s; set => _s = value; }
        public override Point3d EndPoint { get => _e; set => _e = value; }
        public new double Length => _s.DistanceTo(_e);
        internal override List<Prim> Prims(int q) => new List<Prim> { Prim.Seg(_s, _e, 0, Length) };
        internal override Point3d Eval(double t) { double l = Length; return l <= 0 ? _s : _s + (_e - _s) * (t / l); }
        public override double StartParam => 0;
        public override double EndParam => Length;
        public override Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            if (!extend) return Near(givenPoint);
            var d = _e - _s; double l2 = d.DotProduct(d);
            return l2 <= 0 ? _s : _s + d * ((givenPoint - _s).DotProduct(d) / l2);
        }
        internal override Curve Sub(double t0, double t1) { var c = new Line(Eval(t0), Eval(t1)); c.CopyPropsFrom(this); return c; }
        public override void TransformBy(Matrix3d transform) { _s = _s.TransformBy(transform); _e = _e.TransformBy(transform); }
    }

    public class Circle : Curve
    {
        Point3d _c; Vector3d _n = Vector3d.ZAxis; double _r;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { _c = center; _n = normal.GetNormal(); _r = radius; }
        public Point3d Center { get => _c; set => _c = value; }
        public double Radius { get => _r; set => _r = value; }
        public Vector3d Normal { get => _n; set => _n = value.GetNormal(); }
        internal override bool IsClosed => true;
        internal override List<Prim> Prims(int q) => new List<Prim> { Prim.Arc(_c, Ocs.X(_n), Ocs.Y(_n), _r, 2 * Math.PI, 0, 2 * Math.PI) };
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        internal override Curve Sub(double t0, double t1)
        {
            if (t1 - t0 >= 2 * Math.PI - 1e-9) throw Err("eInvalidInput");
            var a = new Arc(_c, _n, _r, t0, t1); a.CopyPropsFrom(this); return a;
        }
        public override void TransformBy(Matrix3d transform)
        {
            if (!Ocs.Uniform(transform, _n)) throw Err("eCannotScaleNonUniformly");
            _n = Ocs.Xform(transform, _n, out _, out double k);
            _c = _c.TransformBy(transform); _r *= k;
        }
    }

    public class Arc : Curve
    {
        Point3d _c; Vector3d _n = Vector3d.ZAxis; double _r, _sa, _ea;
        public Arc() { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { _c = center; _n = normal.GetNormal(); _r = radius; _sa = Ocs.Norm(startAngle); _ea = Ocs.Norm(endAngle); }
        public Point3d Center { get => _c; set => _c = value; }
        public double Radius { get => _r; set => _r = value; }
        public Vector3d Normal { get => _n; set => _n = value.GetNormal(); }
        public double StartAngle { get => _sa; set => _sa = Ocs.Norm(value); }
        public double EndAngle { get => _ea; set => _ea = Ocs.Norm(value); }
        double Sweep { get { double s = _ea - _sa; return s <= 0 ? s + 2 * Math.PI : s; } }
        internal override List<Prim> Prims(int q)
        {
            var u = Ocs.Dir(_sa, _n); return new List<Prim> { Prim.Arc(_c, u, _n.CrossProduct(u), _r, Sweep, _sa, _sa + Sweep) };
        }
        public override double StartParam => _sa;
        public override double EndParam => _sa + Sweep;
        internal override Curve Sub(double t0, double t1) { var a = new Arc(_c, _n, _r, t0, t1); a.CopyPropsFrom(this); return a; }
        public override void TransformBy(Matrix3d transform)
        {
            if (!Ocs.Uniform(transform, _n)) throw Err("eCannotScaleNonUniformly");
            Point3d s = StartPoint.TransformBy(transform), e = EndPoint.TransformBy(transform);
            _n = Ocs.Xform(transform, _n, out bool mirror, out double k);
            _c = _c.TransformBy(transform); _r *= k;
            if (mirror) { var t = s; s = e; e = t; }
            _sa = Ocs.Angle(s - _c, _n); _ea = Ocs.Angle(e - _c, _n);
        }
    }

    public class Ellipse : Curve
    {
        Point3d _c; Vector3d _n = Vector3d.ZAxis, _major = Vector3d.XAxis; double _ratio = 1, _p0, _p1 = 2 * Math.PI;
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            _c = center; _n = unitNormal.GetNormal(); _major = majorAxis; _ratio = radiusRatio;
            _p0 = ParamOf(startAngle);
            _p1 = Math.Abs(endAngle - startAngle) >= 2 * Math.PI - 1e-12 ? _p0 + 2 * Math.PI : ParamOf(endAngle);
            while (_p1 <= _p0) _p1 += 2 * Math.PI;
        }
        double ParamOf(double ang) => Ocs.Norm(Math.Atan2(Math.Sin(ang), _ratio * Math.Cos(ang)));
        double AngleOf(double p) => Ocs.Norm(Math.Atan2(_ratio * Math.Sin(p), Math.Cos(p)));
        public Point3d Center { get => _c; set => _c = value; }
        public Vector3d MajorAxis => _major;
        public Vector3d MinorAxis => _n.CrossProduct(_major) * _ratio;
        public double StartAngle { get => AngleOf(_p0); set { double sw = _p1 - _p0; _p0 = ParamOf(value); _p1 = _p0 + sw; } }
        public double EndAngle { get => AngleOf(_p1); set { _p1 = ParamOf(value); while (_p1 <= _p0) _p1 += 2 * Math.PI; } }
        public override double StartParam => _p0;
        public override double EndParam => _p1;
        internal override bool Approx => true;
        internal override bool IsClosed => _p1 - _p0 >= 2 * Math.PI - 1e-12;
        internal override Point3d Eval(double t) => _c + _major * Math.Cos(t) + MinorAxis * Math.Sin(t);
        internal override List<Prim> Prims(int q)
        {
            int n = Math.Max(8, q); var ps = new List<Prim>(n);
            for (int i = 0; i < n; i++) { double a = _p0 + (_p1 - _p0) * i / n, b = _p0 + (_p1 - _p0) * (i + 1) / n; ps.Add(Prim.Seg(Eval(a), Eval(b), a, b)); }
            return ps;
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var b = new Box(); b.Add(StartPoint); b.Add(EndPoint);
                Vector3d M = _major, m = MinorAxis;
                for (int k = 0; k < 3; k++)
                {
                    double a0 = Math.Atan2(k == 0 ? m.X : k == 1 ? m.Y : m.Z, k == 0 ? M.X : k == 1 ? M.Y : M.Z);
                    for (int s = 0; s < 4; s++) { double t = a0 + (s - 2) * Math.PI; if (t < _p0) t += 2 * Math.PI * Math.Ceiling((_p0 - t) / (2 * Math.PI)); if (t <= _p1) b.Add(Eval(t)); }
                }
                return b.Ext;
            }
        }
        internal override Curve Sub(double t0, double t1) { var e = new Ellipse(); e.CopyPropsFrom(this); e._c = _c; e._n = _n; e._major = _major; e._ratio = _ratio; e._p0 = t0; e._p1 = t1; return e; }
        // Any affine map: the images of the axes are conjugate semi-diameters, from which the principal axes follow.
        public override void TransformBy(Matrix3d transform)
        {
            Vector3d p = _major.TransformBy(transform), q = MinorAxis.TransformBy(transform), mn = _n.TransformBy(transform);
            double t0 = 0.5 * Math.Atan2(2 * p.DotProduct(q), p.DotProduct(p) - q.DotProduct(q));
            Vector3d a = p * Math.Cos(t0) + q * Math.Sin(t0), b = q * Math.Cos(t0) - p * Math.Sin(t0);
            double s0 = _p0 - t0, s1 = _p1 - t0;
            if (b.Length > a.Length) { var tmp = a; a = b; b = tmp.Negate(); s0 -= Math.PI / 2; s1 -= Math.PI / 2; }
            var n = a.CrossProduct(b).GetNormal();
            if (n.DotProduct(mn) < 0) { n = n.Negate(); double t = s0; s0 = -s1; s1 = -t; }
            _c = _c.TransformBy(transform); _n = n; _major = a; _ratio = b.Length / a.Length;
            double full = s1 - s0; _p0 = Ocs.Norm(s0); _p1 = _p0 + full;
        }
    }

    public class Polyline : Curve
    {
        List<Point2d> _pts = new List<Point2d>();
        List<double> _bulge = new List<double>(), _sw = new List<double>(), _ew = new List<double>();
        bool _closed; Vector3d _n = Vector3d.ZAxis; double _elev;
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => _pts.Count;
        public bool Closed { get => _closed; set => _closed = value; }
        internal override bool IsClosed => _closed;
        public Vector3d Normal { get => _n; set => _n = value.GetNormal(); }
        public double Elevation { get => _elev; set => _elev = value; }
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _pts.Count) throw Err("eInvalidIndex");
            _pts.Insert(index, pt); _bulge.Insert(index, bulge); _sw.Insert(index, startWidth); _ew.Insert(index, endWidth);
        }
        void Check(int i) { if (i < 0 || i >= _pts.Count) throw Err("eInvalidIndex"); }
        public Point2d GetPoint2dAt(int index) { Check(index); return _pts[index]; }
        public Point3d GetPoint3dAt(int index) { Check(index); return Ocs.ToWcs(_pts[index].X, _pts[index].Y, _elev, _n); }
        public double GetBulgeAt(int index) { Check(index); return _bulge[index]; }
        int Segs => _pts.Count < 2 ? 0 : _closed ? _pts.Count : _pts.Count - 1;
        public override double StartParam => 0;
        public override double EndParam => Segs;

        internal static Prim SegPrim(Point3d p, Point3d q, double b, Vector3d n, double p0)
        {
            if (Math.Abs(b) < 1e-12 || p.DistanceTo(q) < 1e-12) return Prim.Seg(p, q, p0, p0 + 1);
            var ch = q - p; double c = ch.Length;
            var left = n.CrossProduct(ch).GetNormal();
            var ctr = p + ch * 0.5 + left * (c / 2 * (1 - b * b) / (2 * b));
            double r = ctr.DistanceTo(p), sw = 4 * Math.Atan(Math.Abs(b));
            var nn = b > 0 ? n : n.Negate(); var u = (p - ctr).GetNormal();
            return Prim.Arc(ctr, u, nn.CrossProduct(u), r, sw, p0, p0 + 1);
        }
        internal override List<Prim> Prims(int q)
        {
            var ps = new List<Prim>();
            for (int i = 0; i < Segs; i++) ps.Add(SegPrim(GetPoint3dAt(i), GetPoint3dAt((i + 1) % _pts.Count), _bulge[i], _n, i));
            if (ps.Count == 0 && _pts.Count == 1) ps.Add(Prim.Seg(GetPoint3dAt(0), GetPoint3dAt(0), 0, 0));
            return ps;
        }
        internal override Curve Sub(double t0, double t1)
        {
            var c = (Polyline)Clone();
            c._pts.Clear(); c._bulge.Clear(); c._sw.Clear(); c._ew.Clear(); c._closed = false;
            int n = _pts.Count;
            for (int i = (int)Math.Floor(t0); i < t1 - 1e-12; i++)
            {
                double a = Math.Max(t0, i), b = Math.Min(t1, i + 1);
                if (b - a < 1e-12) continue;
                int k = i % n; double fa = a - i, fb = b - i;
                var p = Ocs.ToOcs(Eval(a >= EndParam ? a - EndParam : a), _n);
                double w0 = _sw[k] + (_ew[k] - _sw[k]) * fa, w1 = _sw[k] + (_ew[k] - _sw[k]) * fb;
                c._pts.Add(new Point2d(p.X, p.Y)); c._bulge.Add(Math.Tan(Math.Atan(_bulge[k]) * (fb - fa))); c._sw.Add(w0); c._ew.Add(w1);
            }
            var e = Ocs.ToOcs(Eval(t1 > EndParam ? t1 - EndParam : t1), _n);
            c._pts.Add(new Point2d(e.X, e.Y)); c._bulge.Add(0); c._sw.Add(0); c._ew.Add(0);
            return c;
        }
        public override void TransformBy(Matrix3d transform)
        {
            var w = new List<Point3d>();
            for (int i = 0; i < _pts.Count; i++) w.Add(GetPoint3dAt(i).TransformBy(transform));
            _n = Ocs.Xform(transform, _n, out bool mirror, out double k);
            for (int i = 0; i < w.Count; i++)
            {
                var o = Ocs.ToOcs(w[i], _n);
                _pts[i] = new Point2d(o.X, o.Y); _elev = o.Z;
                if (mirror) _bulge[i] = -_bulge[i];
                _sw[i] *= k; _ew[i] *= k;
            }
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var pr in Prims(0))
            {
                Curve c;
                if (!pr.IsArc) c = new Line(pr.A, pr.B);
                else
                {
                    bool ccw = pr.N.DotProduct(_n) > 0; Point3d s = ccw ? pr.A : pr.B, e = ccw ? pr.B : pr.A;
                    c = new Arc(pr.C, _n, pr.R, Ocs.Angle(s - pr.C, _n), Ocs.Angle(e - pr.C, _n));
                }
                c.CopyPropsFrom(this); entitySet.Add(c);
            }
        }
    }

    public class Polyline3d : Curve
    {
        List<Point3d> _v = new List<Point3d>(); bool _closed; Poly3dType _type;
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { _type = type; foreach (Point3d p in vertices) _v.Add(p); _closed = closed; }
        internal override bool IsClosed => _closed;
        int Segs => _v.Count < 2 ? 0 : _closed ? _v.Count : _v.Count - 1;
        public override double StartParam => 0;
        public override double EndParam => Segs;
        internal override List<Prim> Prims(int q)
        {
            var ps = new List<Prim>();
            for (int i = 0; i < Segs; i++) ps.Add(Prim.Seg(_v[i], _v[(i + 1) % _v.Count], i, i + 1));
            return ps;
        }
        internal override Curve Sub(double t0, double t1)
        {
            var c = (Polyline3d)Clone(); c._v.Clear(); c._closed = false;
            c._v.Add(Eval(t0 > EndParam ? t0 - EndParam : t0));
            for (int i = (int)Math.Floor(t0) + 1; i < t1 - 1e-12; i++) c._v.Add(_v[i % _v.Count]);
            c._v.Add(Eval(t1 > EndParam ? t1 - EndParam : t1));
            return c;
        }
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < _v.Count; i++) _v[i] = _v[i].TransformBy(transform); }
        public override void Explode(DBObjectCollection entitySet)
        { foreach (var pr in Prims(0)) { var l = new Line(pr.A, pr.B); l.CopyPropsFrom(this); entitySet.Add(l); } }
    }

    public class Vertex2d : Entity
    {
        Point3d _pos;
        public Vertex2d() { }
        public Point3d Position { get => _pos; set => _pos = value; }
        public override void TransformBy(Matrix3d transform) => _pos = _pos.TransformBy(transform);
        public override Extents3d GeometricExtents => new Extents3d(_pos, _pos);
    }

    // An old-style 2D polyline: its vertices are Vertex2d objects, enumerated by id.
    public class Polyline2d : Curve, IEnumerable
    {
        List<ObjectId> _vertices = new List<ObjectId>();
        public Polyline2d() { }
        public IEnumerator GetEnumerator() => _vertices.GetEnumerator();
        List<Point3d> Points()
        {
            var r = new List<Point3d>();
            foreach (var id in _vertices) if (id.GetObject(OpenMode.ForRead) is Vertex2d v) r.Add(v.Position);
            return r;
        }
        /// <summary>
        /// Vertices are joined by straight segments in order, and the chain is never closed. A
        /// closed 2D polyline's last segment, its bulges and its curve fitting, which AutoCAD
        /// includes, are absent from its lengths, extents and intersections.
        /// </summary>
        internal override List<Prim> Prims(int q)
        {
            var v = Points(); var ps = new List<Prim>();
            for (int i = 0; i + 1 < v.Count; i++) ps.Add(Prim.Seg(v[i], v[i + 1], i, i + 1));
            return ps;
        }
        public override void TransformBy(Matrix3d transform)
        { foreach (var id in _vertices) if (id.GetObject(OpenMode.ForWrite) is Vertex2d v) v.TransformBy(transform); }
    }

    // A cubic spline through fit points (chord-length knots), kept as cubic Bezier pieces.
    public class Spline : Curve
    {
        List<Point3d> _cp = new List<Point3d>(); List<double> _kn = new List<double>();
        public Spline() { }
        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
        {
            // knotParam, degree and fitTolerance are ignored, and the result is always a cubic
            // through every distinct fit point with chord-length knots. AutoCAD builds the spline
            // with the requested degree, knot parameterization and fit tolerance.
            var f = new List<Point3d>();
            foreach (Point3d p in fitPoints) if (f.Count == 0 || f[f.Count - 1].DistanceTo(p) > 1e-12) f.Add(p);
            if (f.Count < 2) throw Err("eInvalidInput");
            var k = new List<double> { 0 };
            for (int i = 1; i < f.Count; i++) k.Add(k[i - 1] + f[i].DistanceTo(f[i - 1]));
            var tan = new Vector3d[f.Count];
            for (int i = 1; i + 1 < f.Count; i++) tan[i] = (f[i + 1] - f[i - 1]) * (1 / (k[i + 1] - k[i - 1]));
            int m = f.Count - 1;
            tan[0] = startTangent.Length > 1e-12 ? startTangent.GetNormal() : m == 1 ? (f[1] - f[0]).GetNormal() : ((f[1] - f[0]) * (2 / (k[1] - k[0])) - tan[1]);
            tan[m] = endTangent.Length > 1e-12 ? endTangent.GetNormal() : m == 1 ? (f[1] - f[0]).GetNormal() : ((f[m] - f[m - 1]) * (2 / (k[m] - k[m - 1])) - tan[m - 1]);
            _kn = k; _cp.Add(f[0]);
            for (int i = 0; i < m; i++)
            {
                double h = k[i + 1] - k[i];
                _cp.Add(f[i] + tan[i] * (h / 3)); _cp.Add(f[i + 1] - tan[i + 1] * (h / 3)); _cp.Add(f[i + 1]);
            }
        }
        int Segs => _kn.Count - 1;
        public override double StartParam => _kn[0];
        public override double EndParam => _kn[_kn.Count - 1];
        internal override bool Approx => true;
        internal override bool IsClosed => Segs > 0 && _cp[0].DistanceTo(_cp[_cp.Count - 1]) < 1e-10;
        int SegOf(double t, bool right = false) { int i = 0; while (i < Segs - 1 && (right ? t >= _kn[i + 1] : t > _kn[i + 1])) i++; return i; }
        static Point3d Bez(Point3d a, Point3d b, Point3d c, Point3d d, double u)
        {
            double v = 1 - u;
            return Point3d.Origin + a.GetAsVector() * (v * v * v) + b.GetAsVector() * (3 * v * v * u) + c.GetAsVector() * (3 * v * u * u) + d.GetAsVector() * (u * u * u);
        }
        internal override Point3d Eval(double t)
        {
            int i = SegOf(t); double h = _kn[i + 1] - _kn[i], u = h <= 0 ? 0 : (t - _kn[i]) / h;
            return Bez(_cp[3 * i], _cp[3 * i + 1], _cp[3 * i + 2], _cp[3 * i + 3], u);
        }
        internal override List<Prim> Prims(int q)
        {
            int per = Math.Max(8, q / Math.Max(1, Segs)); var ps = new List<Prim>();
            for (int i = 0; i < Segs; i++)
                for (int j = 0; j < per; j++)
                {
                    double a = _kn[i] + (_kn[i + 1] - _kn[i]) * j / per, b = _kn[i] + (_kn[i + 1] - _kn[i]) * (j + 1) / per;
                    ps.Add(Prim.Seg(Eval(a), Eval(b), a, b));
                }
            return ps;
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var box = new Box();
                for (int i = 0; i < Segs; i++)
                {
                    Point3d p0 = _cp[3 * i], p1 = _cp[3 * i + 1], p2 = _cp[3 * i + 2], p3 = _cp[3 * i + 3];
                    box.Add(p0); box.Add(p3);
                    for (int k = 0; k < 3; k++)
                    {
                        double c0 = C(p0, k), c1 = C(p1, k), c2 = C(p2, k), c3 = C(p3, k);
                        double a = -c0 + 3 * c1 - 3 * c2 + c3, b = 2 * (c0 - 2 * c1 + c2), c = c1 - c0;
                        var us = new List<double>();
                        if (Math.Abs(a) < 1e-14) { if (Math.Abs(b) > 1e-14) us.Add(-c / b); }
                        else { double d = b * b - 4 * a * c; if (d >= 0) { us.Add((-b + Math.Sqrt(d)) / (2 * a)); us.Add((-b - Math.Sqrt(d)) / (2 * a)); } }
                        foreach (var u in us) if (u > 0 && u < 1) box.Add(Bez(p0, p1, p2, p3, u));
                    }
                }
                return box.Ext;
            }
        }
        static double C(Point3d p, int k) => k == 0 ? p.X : k == 1 ? p.Y : p.Z;
        static Point3d Lerp(Point3d a, Point3d b, double u) => a + (b - a) * u;
        // Splits one Bezier piece at u (de Casteljau): left and right control points.
        static void Split(Point3d[] c, double u, out Point3d[] l, out Point3d[] r)
        {
            Point3d a = Lerp(c[0], c[1], u), b = Lerp(c[1], c[2], u), d = Lerp(c[2], c[3], u), e = Lerp(a, b, u), g = Lerp(b, d, u), m = Lerp(e, g, u);
            l = new[] { c[0], a, e, m }; r = new[] { m, g, d, c[3] };
        }
        internal override Curve Sub(double t0, double t1)
        {
            double per = EndParam - StartParam;
            var s = (Spline)Clone(); s._cp.Clear(); s._kn.Clear();
            double off = 0; double a = t0;
            while (a < t1 - 1e-12)
            {
                double la = a - off; if (la >= EndParam - 1e-12) { off += per; continue; }
                int i = SegOf(la, true); double k0 = _kn[i], k1 = _kn[i + 1], b = Math.Min(t1, k1 + off);
                var c = new[] { _cp[3 * i], _cp[3 * i + 1], _cp[3 * i + 2], _cp[3 * i + 3] };
                double u0 = Math.Max(0, (la - k0) / (k1 - k0)), u1 = (b - off - k0) / (k1 - k0);
                Split(c, u1, out var left, out _);
                Split(left, u1 <= 0 ? 0 : u0 / u1, out _, out var piece);
                if (s._cp.Count == 0) { s._cp.Add(piece[0]); s._kn.Add(a); }
                s._cp.Add(piece[1]); s._cp.Add(piece[2]); s._cp.Add(piece[3]); s._kn.Add(b);
                a = b;
            }
            return s;
        }
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < _cp.Count; i++) _cp[i] = _cp[i].TransformBy(transform); }
    }

    /// <summary>
    /// These carry no geometry here. Prims is not overridden, so StartParam, extents and every
    /// other curve query throw eNotApplicable, whereas AutoCAD rays and construction lines have a
    /// base point and a direction.
    /// </summary>
    public class Ray : Curve { public Ray() { } }
    public class Xline : Curve { public Xline() { } }

    public class BlockReference : Entity
    {
        Point3d _pos; ObjectId _btr; double _rot, _sx = 1, _sy = 1, _sz = 1; Vector3d _n = Vector3d.ZAxis;
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { _pos = position; _btr = blockTableRecord; }
        public Point3d Position { get => _pos; set => _pos = value; }
        public double Rotation { get => _rot; set => _rot = value; }
        public Scale3d ScaleFactors { get => new Scale3d(_sx, _sy, _sz); set { _sx = value.X; _sy = value.Y; _sz = value.Z; } }
        public ObjectId BlockTableRecord { get => _btr; set => _btr = value; }
        /// <summary>
        /// Always the same record as BlockTableRecord. In AutoCAD, a reference to an anonymous
        /// dynamic-block variant returns the dynamic block's definition here instead.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => _btr;
        public string Name => NameOf(_btr);
        BlockTableRecord Record => _btr.IsNull ? null : _btr.GetObject(OpenMode.ForRead) as BlockTableRecord;
        Point3d BaseOrigin { get { var r = Record; return r == null ? Point3d.Origin : r.Origin; } }
        // Maps block coordinates (from the block's base point) to the drawing; setting it is decomposed back.
        public Matrix3d BlockTransform
        {
            get
            {
                Vector3d x = Ocs.Dir(_rot, _n), y = _n.CrossProduct(x);
                return Matrix3d.AlignCoordinateSystem(BaseOrigin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, _pos, x * _sx, y * _sy, _n * _sz);
            }
            set { _pos = BaseOrigin; _rot = 0; _sx = _sy = _sz = 1; _n = Vector3d.ZAxis; TransformBy(value); }
        }
        public override void TransformBy(Matrix3d transform)
        {
            Vector3d x0 = Ocs.Dir(_rot, _n);
            Vector3d x = (x0 * _sx).TransformBy(transform), y = (_n.CrossProduct(x0) * _sy).TransformBy(transform), z = (_n * _sz).TransformBy(transform);
            _pos = _pos.TransformBy(transform);
            _sz = z.Length; _n = z.GetNormal(); _sy = y.Length; _sx = x.Length;
            if (x.CrossProduct(y).DotProduct(_n) < 0) { _sx = -_sx; x = x.Negate(); }
            _rot = Ocs.Angle(x, _n);
        }
        // Copies of the block's entities placed by the block transform (circles and arcs under non-uniform scale become ellipses).
        IEnumerable<Entity> Pieces()
        {
            var r = Record; if (r == null) yield break;
            var m = BlockTransform;
            foreach (ObjectId id in r)
            {
                var e = id.GetObject(OpenMode.ForRead) as Entity;
                if (e == null || e.IsErased) continue;
                Entity c;
                if (e is Circle ci && !Ocs.Uniform(m, ci.Normal)) c = new Ellipse(ci.Center, ci.Normal, Ocs.X(ci.Normal) * ci.Radius, 1, 0, 2 * Math.PI);
                else if (e is Arc ar && !Ocs.Uniform(m, ar.Normal)) c = new Ellipse(ar.Center, ar.Normal, Ocs.X(ar.Normal) * ar.Radius, 1, ar.StartAngle, ar.EndAngle);
                else c = (Entity)e.Clone();
                if (c is Ellipse && !(e is Ellipse)) c.CopyPropsFrom(e);
                c.TransformBy(m);
                yield return c;
            }
        }
        public override void Explode(DBObjectCollection entitySet) { foreach (var c in Pieces()) entitySet.Add(c); }
        public override Extents3d GeometricExtents
        {
            get
            {
                var b = new Box();
                foreach (var c in Pieces()) { try { b.Add(c.GeometricExtents); } catch { } finally { c.Dispose(); } }
                return b.Ext;
            }
        }
    }

    // A 2D solid (filled triangle or quadrilateral).
    public class Solid : Entity
    {
        List<Point3d> _p = new List<Point3d>();
        public Solid() { for (int i = 0; i < 4; i++) _p.Add(Point3d.Origin); }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _p.Add(pointer1); _p.Add(pointer2); _p.Add(pointer3); _p.Add(pointer4); }
        public override Extents3d GeometricExtents { get { var b = new Box(); foreach (var p in _p) b.Add(p); return b.Ext; } }
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < _p.Count; i++) _p[i] = _p[i].TransformBy(transform); }
    }

    // A wipeout: a masking polygon given by its boundary points.
    public class Wipeout : Entity
    {
        List<Point3d> _p = new List<Point3d>(); Vector3d _n = Vector3d.ZAxis;
        public Wipeout() { }
        public void SetFrom(Point2dCollection points, Vector3d normal)
        {
            _p.Clear(); _n = normal.GetNormal();
            foreach (Point2d q in points) _p.Add(new Point3d(q.X, q.Y, 0));
            if (_p.Count > 0 && _p[0].DistanceTo(_p[_p.Count - 1]) > 1e-12) _p.Add(_p[0]);
        }
        public override Extents3d GeometricExtents { get { var b = new Box(); foreach (var p in _p) b.Add(p); return b.Ext; } }
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < _p.Count; i++) _p[i] = _p[i].TransformBy(transform); _n = _n.TransformBy(transform).GetNormal(); }
    }

    // A hatch: pattern settings and its boundary loops (polyline loops with bulges, in the hatch's plane).
    public class Hatch : Entity
    {
        HatchPatternType _patternType; string _patternName = "";
        double _scale = 1, _angle; bool _associative; Vector3d _n = Vector3d.ZAxis; double _elev;
        List<Point2d> _lp = new List<Point2d>(); List<double> _lb = new List<double>(); List<int> _ls = new List<int>(), _lt = new List<int>();
        public Hatch() { }
        public void SetHatchPattern(HatchPatternType patType, string patName) { _patternType = patType; _patternName = patName; }
        public double PatternScale { get => _scale; set => _scale = value; }
        public double PatternAngle { get => _angle; set => _angle = value; }
        public bool Associative { get => _associative; set => _associative = value; }
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            _ls.Add(_lp.Count); _lt.Add((int)loopType);
            for (int i = 0; i < vertices.Count; i++) { _lp.Add(vertices[i]); _lb.Add(bulges != null && i < bulges.Count ? bulges[i] : 0); }
        }
        // Lays out the pattern over the loops; the stand-in keeps no pattern lines, only checks there is a boundary.
        public void EvaluateHatch(bool underEstimateNumLines) { if (_ls.Count == 0) throw Err("eInvalidInput"); }
        Polyline Loop(int k)
        {
            var pl = new Polyline { Normal = _n, Elevation = _elev, Closed = true };
            int end = k + 1 < _ls.Count ? _ls[k + 1] : _lp.Count;
            for (int i = _ls[k]; i < end; i++) pl.AddVertexAt(pl.NumberOfVertices, _lp[i], _lb[i], 0, 0);
            return pl;
        }
        public override Extents3d GeometricExtents
        {
            get { var b = new Box(); for (int k = 0; k < _ls.Count; k++) b.Add(Loop(k).GeometricExtents); return b.Ext; }
        }
        public override void TransformBy(Matrix3d transform)
        {
            var w = new List<Point3d>(); foreach (var q in _lp) w.Add(Ocs.ToWcs(q.X, q.Y, _elev, _n).TransformBy(transform));
            var dir = Ocs.Dir(_angle, _n).TransformBy(transform);
            _n = Ocs.Xform(transform, _n, out bool mirror, out double k);
            for (int i = 0; i < w.Count; i++) { var o = Ocs.ToOcs(w[i], _n); _lp[i] = new Point2d(o.X, o.Y); _elev = o.Z; if (mirror) _lb[i] = -_lb[i]; }
            _scale *= k; _angle = Ocs.Angle(dir, _n);
        }
    }

    // A region: one closed boundary kept as a polygon in WCS (arcs and smooth curves are divided finely).
    public class Region : Entity
    {
        List<Point3d> _p = new List<Point3d>(); Vector3d _n = Vector3d.ZAxis;
        public Region() { }
        internal List<Point3d> Outline => _p;
        internal Vector3d Normal => _n;
        public override Extents3d GeometricExtents { get { var b = new Box(); foreach (var p in _p) b.Add(p); return b.Ext; } }
        public override void TransformBy(Matrix3d transform)
        {
            for (int i = 0; i < _p.Count; i++) _p[i] = _p[i].TransformBy(transform);
            _n = Ocs.Xform(transform, _n, out _, out _);
        }
        /// <summary>
        /// Gives one Line per polygon edge, so arcs and smooth boundaries come back as many short
        /// lines. AutoCAD's explode of a region returns curves of the boundary's own kinds.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < _p.Count; i++) { var l = new Line(_p[i], _p[(i + 1) % _p.Count]); l.CopyPropsFrom(this); entitySet.Add(l); }
        }

        static void Sample(Curve c, bool reverse, List<Point3d> into)
        {
            var pts = new List<Point3d>();
            foreach (var pr in c.Prims(128))
            {
                int n = pr.IsArc ? Math.Max(2, (int)Math.Ceiling(pr.Sw / (Math.PI / 90))) : 1;
                for (int i = 0; i < n; i++) pts.Add(pr.At((double)i / n));
            }
            if (!c.IsClosed) pts.Add(c.EndPoint);
            if (reverse) pts.Reverse();
            if (!c.IsClosed && into.Count > 0) pts.RemoveAt(0);
            into.AddRange(pts);
        }

        // One region per closed curve and per loop of open curves joined end to end.
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var res = new DBObjectCollection();
            var open = new List<Curve>();
            foreach (DBObject o in curveSegments)
            {
                if (!(o is Curve c)) throw Err("eInvalidInput");
                if (c.IsClosed) { var p = new List<Point3d>(); Sample(c, false, p); Add(res, p, c); }
                else open.Add(c);
            }
            while (open.Count > 0)
            {
                var first = open[0]; open.RemoveAt(0);
                var p = new List<Point3d>(); Sample(first, false, p);
                Point3d start = first.StartPoint, end = first.EndPoint;
                double tol = 1e-6 * (1 + start.GetAsVector().Length);
                while (end.DistanceTo(start) > tol)
                {
                    int k = open.FindIndex(x => x.StartPoint.DistanceTo(end) <= tol || x.EndPoint.DistanceTo(end) <= tol);
                    if (k < 0) break;
                    var c = open[k]; open.RemoveAt(k);
                    bool rev = c.StartPoint.DistanceTo(end) > tol;
                    Sample(c, rev, p); end = rev ? c.StartPoint : c.EndPoint;
                }
                if (end.DistanceTo(start) <= tol) { p.RemoveAt(p.Count - 1); Add(res, p, first); }
            }
            return res;
        }
        static void Add(DBObjectCollection res, List<Point3d> p, Entity from)
        {
            var s = new Vector3d(0, 0, 0);
            for (int i = 0; i < p.Count; i++) s = s + p[i].GetAsVector().CrossProduct(p[(i + 1) % p.Count].GetAsVector());
            if (p.Count < 3 || s.Length < 1e-12) throw Err("eInvalidInput"); // a loop with no area makes no region
            var r = new Region { _p = p, _n = s.GetNormal() };
            r.CopyPropsFrom(from); res.Add(r);
        }
    }
}
