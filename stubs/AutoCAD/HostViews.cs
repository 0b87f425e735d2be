// Stand-in for the CAD host's view commands (VPOINT, -VIEW presets, UCS World, MODEL) and drawing-view commands
// (FLATSHOT, SOLPROF, VIEWBASE, CUTCLIP/PASTECLIP) as the plug-in in src/ sends them. The projection is plain: each
// solid's Brep edges seen along the view; an edge is visible when a face it bounds faces the viewer (curved faces
// count as facing it) and hidden otherwise; solids do not hide one another.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD
{
    internal static partial class HostMain
    {
        static readonly Dictionary<string, Vector3d> Presets = new Dictionary<string, Vector3d>(StringComparer.OrdinalIgnoreCase)
        {
            ["Top"] = new Vector3d(0, 0, 1), ["Bottom"] = new Vector3d(0, 0, -1), ["Front"] = new Vector3d(0, -1, 0), ["Back"] = new Vector3d(0, 1, 0),
            ["Left"] = new Vector3d(-1, 0, 0), ["Right"] = new Vector3d(1, 0, 0), ["SWiso"] = new Vector3d(-1, -1, 1), ["SEiso"] = new Vector3d(1, -1, 1),
            ["NEiso"] = new Vector3d(1, 1, 1), ["NWiso"] = new Vector3d(-1, 1, 1),
        };

        // One answer as typed, without the leading _ of a global keyword; null when cancelled.
        static string Word(string prompt) => HostInput.ReadLine(prompt)?.Trim().TrimStart('_');

        static Vector3d ViewDir(Document doc) { using (ViewTableRecord v = doc.Editor.GetCurrentView()) return v.ViewDirection.GetNormal(); }
        static void SetViewDir(Document doc, Vector3d dir)
        {
            using (ViewTableRecord v = doc.Editor.GetCurrentView()) { v.ViewDirection = dir.GetNormal(); doc.Editor.SetCurrentView(v); }
        }

        // VPOINT x,y,z: the view looks from that direction toward the target.
        static void VPoint(Document doc)
        {
            string s = Word("\nSpecify a view point: ");
            if (s != null && Editor.TryPoint(s, out Point3d p) && p.GetAsVector().Length > 1e-12) SetViewDir(doc, p.GetAsVector());
            else if (s != null) doc.Editor.WriteMessage("\nInvalid view point.");
        }

        // -VIEW with one of the preset views.
        static void ViewPreset(Document doc)
        {
            string s = Word("\nEnter an option [" + string.Join("/", Presets.Keys) + "]: ");
            if (s != null && Presets.TryGetValue(s, out Vector3d d)) SetViewDir(doc, d);
            else if (s != null) doc.Editor.WriteMessage("\nOnly the preset views are available.");
        }

        // UCS: World is the only system the stand-in keeps.
        static void Ucs(Document doc)
        {
            string s = Word("\nSpecify origin of UCS or [World] <World>: ");
            if (s == null) return;
            if ("WORLD".StartsWith(s.ToUpperInvariant(), StringComparison.Ordinal)) AcApp.SetSystemVariable("UCSNAME", "");
            else doc.Editor.WriteMessage("\nOnly World is available.");
        }

        static void Model(Document doc) { LayoutManager.Current.CurrentLayout = "Model"; }

        // View axes as the host shows them: x to the right, y up (world Z, or Y when looking along Z).
        static void Axes(Vector3d d, out Vector3d x, out Vector3d y)
        {
            x = Vector3d.ZAxis.CrossProduct(d);
            x = x.Length < 1e-9 ? Vector3d.XAxis : x.GetNormal();
            y = d.CrossProduct(x);
        }

        // The solids' edges seen along d, in view coordinates (z 0): the visible ones, then the hidden ones no visible
        // edge covers. Coincident edges are drawn once.
        static void Project(IEnumerable<Solid3d> solids, Vector3d d, List<Entity> visible, List<Entity> hidden)
        {
            Axes(d, out Vector3d x, out Vector3d y);
            var vis = new Dictionary<string, Entity>();
            var hid = new Dictionary<string, Entity>();
            foreach (Solid3d s in solids)
                using (var brep = new Brep(s))
                    foreach (Face f in brep.Faces)
                    {
                        var to = f.Normal.Length < 1e-9 || f.Normal.DotProduct(d) > 1e-9 ? vis : hid;
                        foreach (BoundaryLoop l in f.Loops)
                            foreach (Edge e in l.Edges)
                            {
                                Entity en = Flat(e, d, x, y, out string key);
                                if (en != null && !to.ContainsKey(key)) to[key] = en;
                            }
                    }
            visible.AddRange(vis.Values);
            hidden.AddRange(hid.Where(kv => !vis.ContainsKey(kv.Key)).Select(kv => kv.Value));
        }

        static string K(double v) => v.ToString("F4", CultureInfo.InvariantCulture);
        static string LineKey(Point3d a, Point3d b)
        {
            string p = K(a.X) + "," + K(a.Y), q = K(b.X) + "," + K(b.Y);
            return string.CompareOrdinal(p, q) < 0 ? p + "|" + q : q + "|" + p;
        }

        // One edge seen along d: a line, or a circle seen as a circle, an ellipse or (edge-on) a line; null when it
        // shrinks to a point.
        static Entity Flat(Edge e, Vector3d d, Vector3d x, Vector3d y, out string key)
        {
            Func<Point3d, Point3d> to = p => new Point3d(p.GetAsVector().DotProduct(x), p.GetAsVector().DotProduct(y), 0);
            key = null;
            if (e.Curve is CircularArc3d c)
            {
                Point3d m = to(c.Center);
                double cos = Math.Abs(c.Normal.DotProduct(d));
                Vector3d w = c.Normal.CrossProduct(d);
                w = w.Length < 1e-9 ? Vector3d.XAxis : new Vector3d(w.DotProduct(x), w.DotProduct(y), 0).GetNormal();
                if (cos < 1e-9) { key = LineKey(m - w * c.Radius, m + w * c.Radius); return new Line(m - w * c.Radius, m + w * c.Radius); }
                double ang = cos > 1 - 1e-9 ? 0 : (Math.Atan2(w.Y, w.X) + Math.PI) % Math.PI;
                key = "C" + K(m.X) + "," + K(m.Y) + "," + K(c.Radius) + "," + K(cos) + "," + K(ang);
                return cos > 1 - 1e-9 ? new Circle(m, Vector3d.ZAxis, c.Radius) : (Entity)new Ellipse(m, Vector3d.ZAxis, w * c.Radius, cos, 0, 2 * Math.PI);
            }
            Point3d a = to(e.Vertex1.Point), b = to(e.Vertex2.Point);
            if (a.DistanceTo(b) < 1e-9) return null;
            key = LineKey(a, b);
            return new Line(a, b);
        }

        // A new block of the entities (moved by m), referenced at the origin of the current space on the layer.
        static ObjectId PutBlock(Database db, Transaction tr, string name, List<Entity> ents, Matrix3d m, Point3d at, string layer, bool modelSpace = false)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var btr = new BlockTableRecord { Name = name };
            ObjectId bid = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            foreach (Entity e in ents) { e.TransformBy(m); btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
            var br = new BlockReference(at, bid);
            var space = (BlockTableRecord)tr.GetObject(modelSpace ? SymbolUtilityServices.GetBlockModelSpaceId(db) : db.CurrentSpaceId, OpenMode.ForWrite);
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            if (layer != null) br.Layer = layer;
            return br.ObjectId;
        }

        // FLATSHOT: the visible solids of model space seen in the current view, as a new block FLATSHOT<n> inserted in
        // the current space. The first answer stands for the dialog's Create.
        static void FlatShot(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            if (HostInput.ReadLine("\nFLATSHOT (Enter = Create): ") == null) return;
            PromptPointResult at = ed.GetPoint("\nSpecify insertion point: ");
            if (at.Status != PromptStatus.OK) return;
            PromptDoubleResult sc = ed.GetDouble(new PromptDoubleOptions("\nEnter scale factor <1>: ") { DefaultValue = 1, UseDefaultValue = true, AllowZero = false, AllowNegative = false });
            if (sc.Status != PromptStatus.OK) return;
            PromptDoubleResult rot = ed.GetDouble(new PromptDoubleOptions("\nSpecify rotation angle <0>: ") { UseDefaultValue = true });
            if (rot.Status != PromptStatus.OK) return;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var solids = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as Solid3d).Where(s => s != null && s.Visible && !s.IsNull);
                var lines = new List<Entity>();
                Project(solids.ToList(), ViewDir(doc), lines, new List<Entity>());
                if (lines.Count == 0) { ed.WriteMessage("\nNo visible solids to project."); return; }
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                string name = "FLATSHOT";
                for (int i = 1; bt.Has(name); i++) name = "FLATSHOT" + i;
                var br = (BlockReference)tr.GetObject(PutBlock(db, tr, name, lines, Matrix3d.Identity, at.Value, null), OpenMode.ForWrite);
                br.ScaleFactors = new Scale3d(sc.Value, sc.Value, sc.Value);
                br.Rotation = rot.Value * Math.PI / 180;
                tr.Commit();
                ed.WriteMessage("\n" + br.Handle + "  block " + name + ": " + lines.Count + " lines.");
            }
        }

        static bool Yes(string prompt, out bool yes)
        {
            string s = Word(prompt);
            yes = s != null && (s.Length == 0 || s.StartsWith("Y", StringComparison.OrdinalIgnoreCase));
            return s != null;
        }

        // SOLPROF (only in a layout): the selected solids seen in the current view, projected onto the view plane
        // through the origin; visible edges in a block on layer PV-<viewport>, hidden ones on PH-<viewport> (or with
        // the visible ones when not separated). The blocks go in model space, as from the viewport it is run in. Tangential edges are not drawn.
        static void SolProf(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            if (db.TileMode) { ed.WriteMessage("\nSOLPROF runs only in a layout viewport."); return; }
            PromptSelectionResult sel = ed.SelectImplied();
            if (sel.Status != PromptStatus.OK)
                sel = ed.GetSelection(new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") }));
            if (sel.Status != PromptStatus.OK) return;
            if (!Yes("\nDisplay hidden profile lines on separate layer? [Yes/No] <Y>: ", out bool separate)
                || !Yes("\nProject profile lines onto a plane? [Yes/No] <Y>: ", out _)
                || !Yes("\nDelete tangential edges? [Yes/No] <Y>: ", out _)) return;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var solids = sel.Value.GetObjectIds().Select(id => tr.GetObject(id, OpenMode.ForRead) as Solid3d).Where(s => s != null && !s.IsNull).ToList();
                Vector3d d = ViewDir(doc);
                var vis = new List<Entity>();
                var hid = new List<Entity>();
                Project(solids, d, vis, hid);
                if (!separate) { vis.AddRange(hid); hid.Clear(); }
                Axes(d, out Vector3d x, out Vector3d y);
                Matrix3d m = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Point3d.Origin, x, y, d);
                string vp = db.CurrentViewportTableRecordId.Handle.ToString();
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                foreach (var (layer, ents) in new[] { ("PV-" + vp, vis), ("PH-" + vp, hid) })
                {
                    if (ents.Count == 0) continue;
                    if (!lt.Has(layer))
                    {
                        var rec = new LayerTableRecord { Name = layer };
                        if (layer.StartsWith("PH") && ltt.Has("HIDDEN")) rec.LinetypeObjectId = ltt["HIDDEN"];
                        lt.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                    }
                    PutBlock(db, tr, "", ents, m, Point3d.Origin, layer, true);
                }
                tr.Commit();
                ed.WriteMessage("\n" + vis.Count + " visible and " + hid.Count + " hidden profile lines.");
            }
        }

        // VIEWBASE (in a layout): a base view of the model, with the Type, Orientation and Scale options; the view is
        // placed at the location given and left in the current layout.
        static void ViewBaseCmd(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            if (db.TileMode) { ed.WriteMessage("\nVIEWBASE: switch to a layout first."); return; }
            var view = new ViewBase { Direction = Presets["Front"] };
            string s;
            while ((s = Word("\nSpecify location of base view or [Type/Orientation/Scale] <Type>: ")) != null)
            {
                if (Editor.TryPoint(s, out Point3d p))
                {
                    view.Position = p;
                    using (doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(view);
                        tr.AddNewlyCreatedDBObject(view, true);
                        tr.Commit();
                    }
                    return;
                }
                string o = null;
                if (s.Length == 0 || s.StartsWith("T", StringComparison.OrdinalIgnoreCase)) o = Word("\nSelect option [Base only/base and Projected] <base and Projected>: ");
                else if (s.StartsWith("O", StringComparison.OrdinalIgnoreCase))
                {
                    o = Word("\nSelect orientation [" + string.Join("/", Presets.Keys) + "] <Front>: ");
                    if (o != null && Presets.TryGetValue(o.Length == 0 ? "Front" : o, out Vector3d d)) view.Direction = d;
                }
                else if (s.StartsWith("S", StringComparison.OrdinalIgnoreCase))
                {
                    o = Word("\nEnter scale <" + view.Scale + ">: ");
                    if (double.TryParse(o, NumberStyles.Float, CultureInfo.InvariantCulture, out double k) && k > 0) view.Scale = k;
                }
                else { ed.WriteMessage("\nInvalid option."); continue; }
                if (o == null) return;
            }
        }

        static readonly List<Entity> Clip = new List<Entity>();
        static Point3d _clipBase;

        // CUTCLIP: the selection (pickfirst, else asked for) goes to the clipboard, its base point at the lower left.
        static void CutClip(Document doc)
        {
            Editor ed = doc.Editor;
            PromptSelectionResult sel = ed.SelectImplied();
            if (sel.Status != PromptStatus.OK) sel = ed.GetSelection(new PromptSelectionOptions());
            if (sel.Status != PromptStatus.OK) return;
            Clip.Clear();
            var ext = new Extents3d();
            bool any = false;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    try { Extents3d x = e.GeometricExtents; if (any) ext.AddExtents(x); else { ext = x; any = true; } } catch { }
                    Clip.Add((Entity)e.Clone());
                    e.Erase();
                }
                tr.Commit();
            }
            _clipBase = ext.MinPoint;
            ed.SetImpliedSelection(null);
        }

        // PASTECLIP: copies of the clipboard in the current space, its base point at the insertion point.
        static void PasteClip(Document doc)
        {
            Editor ed = doc.Editor;
            if (Clip.Count == 0) { ed.WriteMessage("\nThe clipboard is empty."); return; }
            PromptPointResult at = ed.GetPoint("\nSpecify insertion point: ");
            if (at.Status != PromptStatus.OK) return;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (Entity c in Clip)
                {
                    var e = (Entity)c.Clone();
                    e.TransformBy(Matrix3d.Displacement(at.Value - _clipBase));
                    space.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
            }
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal enum ViewHiddenLines { Visible, VisibleAndHidden }

    // The base view VIEWBASE leaves in a layout: the model seen along Direction, at Position, Scale.
    internal class ViewBase : Entity
    {
        public Vector3d Direction { get; set; }
        public Point3d Position { get; set; }
        public double Scale { get; set; } = 1;
        public ViewHiddenLines HiddenLines { get; set; }
    }
}
