// Stand-in for the CAD host's boundary representation (Autodesk.AutoCAD.BoundaryRepresentation, plus the
// Geometry.BoundBlock3d a face reports), built from the stand-in's solid model, used by the plug-in in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Geometry
{
    public class BoundBlock3d : Entity3d
    {
        private readonly Point3d _min, _max;
        internal BoundBlock3d(Point3d min, Point3d max) { _min = min; _max = max; }
        public Point3d GetMinimumPoint() => _min;
        public Point3d GetMaximumPoint() => _max;
    }
}

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Vertex
    {
        internal Vertex(Point3d p) { Point = p; }
        public Point3d Point { get; }
    }

    // A straight edge between two vertices, or a full circle (one vertex, Vertex1 == Vertex2). Within a loop a
    // straight edge runs head to tail around the face (counter-clockwise about the outward normal for the outer
    // loop), so a face that shares it with another has its own copy running the other way.
    public class Edge
    {
        private readonly bool _circle;
        private readonly Point3d _c;
        private readonly Vector3d _n, _ref;
        private readonly double _r;
        internal Edge(Vertex v1, Vertex v2) { Vertex1 = v1; Vertex2 = v2; }
        internal Edge(Vertex v, Point3d center, Vector3d normal, Vector3d refVector, double radius)
        { Vertex1 = Vertex2 = v; _circle = true; _c = center; _n = normal; _ref = refVector; _r = radius; }
        public Vertex Vertex1 { get; }
        public Vertex Vertex2 { get; }
        /// <summary>
        /// A new LineSegment3d or CircularArc3d is built on each read. The host's Edge.Curve gives
        /// an ExternalCurve3d wrapping the native curve, so code that casts the result to
        /// ExternalCurve3d gets no such object here.
        /// </summary>
        public Curve3d Curve => _circle ? new CircularArc3d(_c, _n, _ref, _r, 0, 2 * Math.PI) : (Curve3d)new LineSegment3d(Vertex1.Point, Vertex2.Point);
    }

    public class BoundaryLoop
    {
        internal BoundaryLoop() { }
        internal readonly List<Edge> List = new List<Edge>();
        public IEnumerable<Edge> Edges => List;
    }

    public class Face
    {
        internal Face() { }
        internal readonly List<BoundaryLoop> List = new List<BoundaryLoop>();
        internal Vector3d Normal;                                       // outward unit normal; zero for a curved face
        internal readonly List<List<Point3d>> Polys = new List<List<Point3d>>(); // planar loops as polygons, outer first
        public IEnumerable<BoundaryLoop> Loops => List;
        public BoundBlock3d BoundBlock
        {
            get
            {
                var e = new Extents3d();
                foreach (BoundaryLoop l in List)
                    foreach (Edge ed in l.List)
                        foreach (PointOnCurve3d p in ed.Curve.GetSamplePoints(65)) e.AddPoint(p.Point);
                return new BoundBlock3d(e.MinPoint, e.MaxPoint);
            }
        }
    }

    // Faces come from the model: boxes that share one frame are merged cell by cell into the true orthogonal
    // boundary (pockets, grooves, rebates); otherwise each kept primitive gives its own faces. A cylinder
    // subtracted through a planar face leaves a round inner loop there, a cylindrical face and, when blind, a
    // round bottom face.
    public class Brep : Autodesk.AutoCAD.Runtime.DisposableWrapper
    {
        private readonly List<Face> _faces = new List<Face>();
        private readonly List<Edge> _edges = new List<Edge>();
        private readonly Dictionary<string, Vertex> _verts = new Dictionary<string, Vertex>();
        private readonly Dictionary<string, Edge> _edgeKeys = new Dictionary<string, Edge>();

        /// <summary>
        /// Only a Solid3d is accepted here; any other entity throws ArgumentException. Faces are
        /// rebuilt from the solid's tree of primitives, whereas the host's Brep also takes other
        /// entities such as regions and surfaces, and reads the exact boundary from its modeler. A
        /// solid without a tree gives a Brep with no faces and no edges.
        /// </summary>
        public Brep(Entity entity)
        {
            var solid = entity as Solid3d;
            if (solid == null) throw new ArgumentException("eNotApplicable");
            CsgNode root = solid.Tree();
            if (root == null) return;
            var holes = new List<SolidPart>();
            var leaves = new List<(SolidPart part, bool negative)>(root.Leaves());
            FindHoles(root, holes);
            Func<SolidPart, bool> skip = holes.Contains;
            SolidPart f = leaves.Find(l => !l.negative && l.part.Kind == PartKind.Box).part;
            bool ortho = f != null && leaves.TrueForAll(l => holes.Contains(l.part) || l.part.Kind == PartKind.Box && Parallel(f, l.part));
            // This fallback runs when the boxes do not share one frame, when a part is not a box,
            // or when the grid would exceed 200000 cells. Each positive primitive then adds all
            // its own faces unmerged, and subtracted parts other than holed cylinders remove
            // nothing. Overlapping or cut parts can therefore report faces that the host, which
            // reports the boundary of the result, would not.
            if (!ortho || !OrthoFaces(root, f, leaves, skip))
                foreach (var l in leaves)
                    if (!l.negative) PrimFaces(l.part);
            foreach (SolidPart h in holes) Drill(h, root, skip);
        }

        public IEnumerable<Face> Faces => _faces;
        public IEnumerable<Edge> Edges => _edges;

        private static void FindHoles(CsgNode n, List<SolidPart> holes)
        {
            if (n.P != null) return;
            if (n.Op == PartKind.Subtract && n.R.P != null && n.R.P.IsCylinder) holes.Add(n.R.P);
            FindHoles(n.L, holes);
            if (n.R.P == null) FindHoles(n.R, holes);
        }

        private static bool Parallel(SolidPart a, SolidPart b)
        {
            Vector3d[] fa = a.Frame, fb = b.Frame;
            for (int i = 0; i < 3; i++)
            {
                bool any = false;
                for (int j = 0; j < 3; j++) any |= Math.Abs(fa[j].DotProduct(fb[i])) >= (1 - 1e-9) * fa[j].Length * fb[i].Length;
                if (!any) return false;
            }
            return true;
        }

        private static string Key(Point3d p) => string.Format(CultureInfo.InvariantCulture, "{0:F6},{1:F6},{2:F6}", p.X, p.Y, p.Z);

        private Vertex V(Point3d p)
        {
            string k = Key(p);
            if (!_verts.TryGetValue(k, out Vertex v)) _verts[k] = v = new Vertex(p);
            return v;
        }

        private Edge Line(Point3d a, Point3d b)
        {
            var e = new Edge(V(a), V(b));
            string ka = Key(a), kb = Key(b), k = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
            if (!_edgeKeys.ContainsKey(k)) { _edgeKeys[k] = e; _edges.Add(e); }
            return e;
        }

        private Edge Circle(Point3d c, Vector3d n, Vector3d refv, double r)
        {
            n = n.GetNormal(); refv = refv.GetNormal();
            string k = "C" + Key(c) + "|" + r.ToString("F6", CultureInfo.InvariantCulture);
            if (_edgeKeys.TryGetValue(k, out Edge e)) return e;
            e = new Edge(V(c + refv * r), c, n, refv, r);
            _edgeKeys[k] = e; _edges.Add(e);
            return e;
        }

        private static Vector3d Newell(List<Point3d> p)
        {
            var n = new Vector3d(0, 0, 0);
            for (int i = 0; i < p.Count; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            return n;
        }

        // A planar face from polygon loops (outer first), given its outward normal.
        private void Planar(List<List<Point3d>> loops, Vector3d n)
        {
            n = n.GetNormal();
            var face = new Face { Normal = n };
            for (int li = 0; li < loops.Count; li++)
            {
                var p = new List<Point3d>();
                foreach (Point3d q in loops[li])
                    if (p.Count == 0 || q.DistanceTo(p[p.Count - 1]) > 1e-9) p.Add(q);
                if (p.Count > 1 && p[0].DistanceTo(p[p.Count - 1]) <= 1e-9) p.RemoveAt(p.Count - 1);
                for (int i = 0; i < p.Count && p.Count > 3;) // drop points in the middle of straight runs
                {
                    Point3d a = p[(i + p.Count - 1) % p.Count], b = p[i], c = p[(i + 1) % p.Count];
                    if ((b - a).CrossProduct(c - b).Length <= 1e-9 * (b - a).Length * (c - b).Length) p.RemoveAt(i); else i++;
                }
                if (p.Count < 3) continue;
                if ((Newell(p).DotProduct(n) > 0) != (li == 0)) p.Reverse();
                if (li == 0) // start at a convex corner, so the first two edges turn about the outward normal
                    for (int s = 0; s < p.Count; s++)
                        if ((p[(s + 1) % p.Count] - p[s]).CrossProduct(p[(s + 2) % p.Count] - p[(s + 1) % p.Count]).DotProduct(n) > 0)
                        { p.AddRange(p.GetRange(0, s)); p.RemoveRange(0, s); break; }
                var loop = new BoundaryLoop();
                for (int i = 0; i < p.Count; i++) loop.List.Add(Line(p[i], p[(i + 1) % p.Count]));
                face.List.Add(loop);
                face.Polys.Add(p);
            }
            if (face.List.Count > 0) _faces.Add(face);
        }

        private void PrimFaces(SolidPart q)
        {
            Vector3d[] fa = q.Frame;
            if (q.Kind == PartKind.Box)
            {
                double[] h = { q.A / 2, q.B / 2, q.C / 2 };
                for (int a = 0; a < 3; a++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        int u = (a + 1) % 3, v = (a + 2) % 3;
                        var pts = new List<Point3d>();
                        for (int k = 0; k < 4; k++)
                        {
                            var l = new double[3];
                            l[a] = s * h[a]; l[u] = (k == 1 || k == 2 ? 1 : -1) * h[u]; l[v] = (k >= 2 ? 1 : -1) * h[v];
                            pts.Add(q.World(l[0], l[1], l[2]));
                        }
                        Planar(new List<List<Point3d>> { pts }, fa[3 + a] * s);
                    }
            }
            else if (q.Kind == PartKind.Prism)
            {
                int n = q.Poly.Length / 2;
                var bot = new List<Point3d>();
                var top = new List<Point3d>();
                for (int i = 0; i < n; i++) { bot.Add(q.World(q.Poly[2 * i], q.Poly[2 * i + 1], 0)); top.Add(q.World(q.Top[2 * i], q.Top[2 * i + 1], q.A)); }
                Planar(new List<List<Point3d>> { bot }, fa[5].Negate());
                Planar(new List<List<Point3d>> { top }, fa[5]);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    double ex = q.Poly[2 * j] - q.Poly[2 * i], ey = q.Poly[2 * j + 1] - q.Poly[2 * i + 1];
                    // The local outward normal (ey, -ex, 0) of a counter-clockwise profile, carried by the dual axes.
                    Planar(new List<List<Point3d>> { new List<Point3d> { bot[i], bot[j], top[j], top[i] } }, fa[3] * ey - fa[4] * ex);
                }
            }
            else
            {
                double rb = fa[0].Length * q.B, rt = fa[0].Length * q.D;
                Point3d cb = q.World(0, 0, -q.A / 2), ct = q.World(0, 0, q.A / 2);
                Edge eb = Circle(cb, fa[2], fa[0], rb);
                Edge et = rt > 1e-9 ? Circle(ct, fa[2], fa[0], rt) : null;
                CircleFace(eb, fa[5].Negate());
                if (et != null) CircleFace(et, fa[5]);
                var side = new Face();
                side.List.Add(Single(eb));
                if (et != null) side.List.Add(Single(et));
                _faces.Add(side);
            }
        }

        private static BoundaryLoop Single(Edge e) { var l = new BoundaryLoop(); l.List.Add(e); return l; }

        // A flat round face bounded by one circle.
        private void CircleFace(Edge e, Vector3d n)
        {
            var face = new Face { Normal = n.GetNormal() };
            face.List.Add(Single(e));
            face.Polys.Add(CirclePoints(e));
            _faces.Add(face);
        }

        private static List<Point3d> CirclePoints(Edge e)
        {
            var pts = new List<Point3d>();
            foreach (PointOnCurve3d p in e.Curve.GetSamplePoints(65)) pts.Add(p.Point);
            pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        // Boxes in one frame: cut space at every box plane, keep the cells inside the solid, and turn the faces
        // between inside and outside cells into merged planar faces with their loops.
        private bool OrthoFaces(CsgNode root, SolidPart f, List<(SolidPart part, bool negative)> leaves, Func<SolidPart, bool> skip)
        {
            var cs = new List<double>[] { new List<double>(), new List<double>(), new List<double>() };
            double tol = 1e-7 * Math.Max(1, f.A + f.B + f.C);
            foreach (var l in leaves)
            {
                if (skip(l.part)) continue;
                SolidPart q = l.part;
                for (int c = 0; c < 8; c++)
                {
                    double[] p = f.Local(q.World((c & 1) == 0 ? -q.A / 2 : q.A / 2, (c & 2) == 0 ? -q.B / 2 : q.B / 2, (c & 4) == 0 ? -q.C / 2 : q.C / 2));
                    for (int i = 0; i < 3; i++) cs[i].Add(p[i]);
                }
            }
            foreach (List<double> c in cs)
            {
                c.Sort();
                for (int i = c.Count - 1; i > 0; i--) if (c[i] - c[i - 1] <= tol) c.RemoveAt(i);
            }
            int[] n = { cs[0].Count - 1, cs[1].Count - 1, cs[2].Count - 1 };
            if ((long)n[0] * n[1] * n[2] > 200000) return false;
            var inside = new bool[n[0], n[1], n[2]];
            for (int i = 0; i < n[0]; i++)
                for (int j = 0; j < n[1]; j++)
                    for (int k = 0; k < n[2]; k++)
                        inside[i, j, k] = root.Contains(f.World((cs[0][i] + cs[0][i + 1]) / 2, (cs[1][j] + cs[1][j + 1]) / 2, (cs[2][k] + cs[2][k + 1]) / 2), skip);
            Vector3d[] fa = f.Frame;
            for (int a = 0; a < 3; a++)
            {
                int u = (a + 1) % 3, v = (a + 2) % 3;
                for (int p = 0; p <= n[a]; p++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var facet = new bool[n[u], n[v]];
                        bool any = false;
                        for (int i = 0; i < n[u]; i++)
                            for (int j = 0; j < n[v]; j++)
                            {
                                var idx = new int[3];
                                idx[u] = i; idx[v] = j;
                                idx[a] = p - 1;
                                bool below = p > 0 && inside[idx[0], idx[1], idx[2]];
                                idx[a] = p;
                                bool above = p < n[a] && inside[idx[0], idx[1], idx[2]];
                                facet[i, j] = s > 0 ? below && !above : above && !below;
                                any |= facet[i, j];
                            }
                        if (!any) continue;
                        Func<int, int, Point3d> node = (i, j) => { var l = new double[3]; l[a] = cs[a][p]; l[u] = cs[u][i]; l[v] = cs[v][j]; return f.World(l[0], l[1], l[2]); };
                        foreach (List<List<Point3d>> loops in Regions(facet, node))
                            Planar(loops, fa[3 + a] * s);
                    }
            }
            return true;
        }

        // Connected groups of marked grid cells, each as its boundary loops (outer first), traced counter-clockwise
        // in the grid's (u, v) axes around the group.
        private static IEnumerable<List<List<Point3d>>> Regions(bool[,] m, Func<int, int, Point3d> node)
        {
            int nu = m.GetLength(0), nv = m.GetLength(1);
            var seen = new bool[nu, nv];
            for (int i0 = 0; i0 < nu; i0++)
                for (int j0 = 0; j0 < nv; j0++)
                {
                    if (!m[i0, j0] || seen[i0, j0]) continue;
                    var comp = new bool[nu, nv];
                    var stack = new Stack<(int, int)>();
                    stack.Push((i0, j0)); seen[i0, j0] = true;
                    while (stack.Count > 0)
                    {
                        var (i, j) = stack.Pop();
                        comp[i, j] = true;
                        foreach (var (di, dj) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                        {
                            int a = i + di, b = j + dj;
                            if (a >= 0 && b >= 0 && a < nu && b < nv && m[a, b] && !seen[a, b]) { seen[a, b] = true; stack.Push((a, b)); }
                        }
                    }
                    Func<int, int, bool> In = (i, j) => i >= 0 && j >= 0 && i < nu && j < nv && comp[i, j];
                    var next = new Dictionary<(int, int), List<(int, int)>>();
                    Action<int, int, int, int> seg = (a, b, c, d) => { if (!next.ContainsKey((a, b))) next[(a, b)] = new List<(int, int)>(); next[(a, b)].Add((c, d)); };
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            if (!comp[i, j]) continue;
                            if (!In(i, j - 1)) seg(i, j, i + 1, j);
                            if (!In(i + 1, j)) seg(i + 1, j, i + 1, j + 1);
                            if (!In(i, j + 1)) seg(i + 1, j + 1, i, j + 1);
                            if (!In(i - 1, j)) seg(i, j + 1, i, j);
                        }
                    var outer = new List<List<(int, int)>>();
                    var inner = new List<List<(int, int)>>();
                    foreach (var start in new List<(int, int)>(next.Keys))
                        while (next[start].Count > 0)
                        {
                            var loop = new List<(int, int)>();
                            var cur = start;
                            do
                            {
                                loop.Add(cur);
                                var to = next[cur][0];
                                next[cur].RemoveAt(0);
                                cur = to;
                            } while (cur != start);
                            double area = 0;
                            for (int k = 0; k < loop.Count; k++) { var p = loop[k]; var q = loop[(k + 1) % loop.Count]; area += p.Item1 * q.Item2 - q.Item1 * p.Item2; }
                            (area > 0 ? outer : inner).Add(loop);
                        }
                    foreach (var o in outer)
                    {
                        var op = new double[o.Count * 2];
                        for (int k = 0; k < o.Count; k++) { op[2 * k] = o[k].Item1; op[2 * k + 1] = o[k].Item2; }
                        var res = new List<List<Point3d>> { o.ConvertAll(p => node(p.Item1, p.Item2)) };
                        foreach (var h in inner.ToArray())
                        {
                            // An inner loop belongs to the outer loop around the middle of its first grid step.
                            var h0 = h[0]; var h1 = h[1];
                            if (outer.Count == 1 || SolidPart.InPolygon(op, (h0.Item1 + h1.Item1) / 2.0 + (h1.Item2 - h0.Item2) * 0.25, (h0.Item2 + h1.Item2) / 2.0 - (h1.Item1 - h0.Item1) * 0.25))
                            { res.Add(h.ConvertAll(p => node(p.Item1, p.Item2))); inner.Remove(h); }
                        }
                        yield return res;
                    }
                }
        }

        // The round loops and faces a subtracted cylinder leaves in the solid.
        private void Drill(SolidPart q, CsgNode root, Func<SolidPart, bool> skip)
        {
            Vector3d[] fa = q.Frame;
            Vector3d w = fa[2].GetNormal(), refv = fa[0].GetNormal();
            double r = fa[0].Length * q.B, eps = 1e-6 * Math.Max(1, r);
            Point3d b = q.World(0, 0, -q.A / 2), t = q.World(0, 0, q.A / 2);
            var circles = new List<Edge>();
            foreach (Face face in _faces.ToArray())
            {
                if (face.Polys.Count == 0 || Math.Abs(face.Normal.DotProduct(w)) < 1 - 1e-9) continue;
                Vector3d n = face.Normal;
                List<Point3d> outer = face.Polys[0];
                Point3d c = b + w * ((outer[0] - b).DotProduct(n) / w.DotProduct(n));
                double tc = (c - b).DotProduct(w);
                // The plane must cut the cylinder, and the cylinder must reach into the material behind the face.
                if (tc < -eps || tc > (t - b).Length + eps) continue;
                if (Math.Min((b - c).DotProduct(n), (t - c).DotProduct(n)) > -eps) continue;
                if (!Holds(face, c, r, eps)) continue;
                Edge e = Circle(c, w, refv, r);
                face.List.Add(Single(e));
                face.Polys.Add(CirclePoints(e));
                circles.Add(e);
            }
            if (circles.Count == 0) return;
            // A cap with material just beyond it is the bottom of a blind hole.
            foreach (var (cap, dir) in new[] { (b, w.Negate()), (t, w) })
                if (root.Contains(cap + dir * eps * 10, skip))
                {
                    Edge e = Circle(cap, w, refv, r);
                    CircleFace(e, dir.Negate());
                    circles.Add(e);
                }
            var side = new Face();
            foreach (Edge e in circles) side.List.Add(Single(e));
            _faces.Add(side);
        }

        // Whether the circle lies within the face: inside its outer polygon, outside its holes, clear of every edge.
        private static bool Holds(Face face, Point3d c, double r, double eps)
        {
            Vector3d n = face.Normal, u = n.GetPerpendicularVector().GetNormal(), v = n.CrossProduct(u);
            for (int k = 0; k < face.Polys.Count; k++)
            {
                List<Point3d> p = face.Polys[k];
                var flat = new double[p.Count * 2];
                for (int i = 0; i < p.Count; i++)
                {
                    flat[2 * i] = (p[i] - c).DotProduct(u); flat[2 * i + 1] = (p[i] - c).DotProduct(v);
                    Point3d a = p[i], b = p[(i + 1) % p.Count];
                    double len = (b - a).Length, s = len > 0 ? Math.Max(0, Math.Min(len, (c - a).DotProduct((b - a) / len))) : 0;
                    if ((a + (len > 0 ? (b - a) / len * s : new Vector3d(0, 0, 0)) - c).Length < r - eps) return false;
                }
                if (SolidPart.InPolygon(flat, 0, 0) != (k == 0)) return false;
            }
            return true;
        }
    }
}
