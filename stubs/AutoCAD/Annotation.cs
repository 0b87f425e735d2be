// Stand-in for the CAD host's annotation entities in Autodesk.AutoCAD.DatabaseServices (DBText, MText, dimensions,
// multileaders and their styles), used by the plug-in in src/. Text extents are estimates from height and length.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    /// <summary>
    /// These enums hold only a few members here, while AutoCAD's versions define more; for example,
    /// LeaderType there also has a spline leader.
    /// </summary>
    public enum TextAttachmentDirection { AttachmentHorizontal = 0 }
    public enum TextAttachmentType { AttachmentMiddleOfBottom = 3 }
    public enum LeaderType { StraightLeader = 1 }
    public enum ContentType { MTextContent = 2 }
    public enum AnnotativeStates { True = 1 }

    internal static class TextEst
    {
        // Estimated advance of a string: narrow characters 0.8 of the height, wide (CJK) ones a full height.
        public static double Width(string s, double h)
        {
            double w = 0;
            foreach (char c in s ?? "") w += c < 0x2E80 ? 0.8 : 1.0;
            return w * h;
        }
        // Plain lines of MText contents (formatting codes dropped, \P as a line break).
        public static string[] Lines(string contents)
        {
            string s = (contents ?? "").Replace("\\P", "\n");
            s = Regex.Replace(s, @"\\[ACcFfHhQTWpL][^;\\{}]*;?|\\[LlOoKk]|[{}]", "");
            return s.Replace("\r", "").Split('\n');
        }
        public static void AddRect(ref Box b, Point3d o, Vector3d x, Vector3d y, double x0, double x1, double y0, double y1)
        {
            b.Add(o + x * x0 + y * y0); b.Add(o + x * x1 + y * y0); b.Add(o + x * x0 + y * y1); b.Add(o + x * x1 + y * y1);
        }
    }

    public class DBText : Entity
    {
        string _text = ""; Point3d _pos, _align; double _h, _rot, _wf = 1; ObjectId _style;
        TextHorizontalMode _hm; TextVerticalMode _vm; Vector3d _n = Vector3d.ZAxis;
        public DBText() { }
        public string TextString { get => _text; set => _text = value ?? ""; }
        public double Height { get => _h; set => _h = value; }
        public double WidthFactor { get => _wf; set => _wf = value; }
        public ObjectId TextStyleId { get => _style; set => _style = value; }
        public TextHorizontalMode HorizontalMode { get => _hm; set => _hm = value; }
        public TextVerticalMode VerticalMode { get => _vm; set => _vm = value; }
        public Point3d AlignmentPoint { get => _align; set => _align = value; }
        bool Anchored => !(_hm == TextHorizontalMode.TextLeft && _vm == TextVerticalMode.TextBase) && _hm != TextHorizontalMode.TextAlign && _hm != TextHorizontalMode.TextFit;
        Vector3d XDir => Ocs.Dir(_rot, _n);
        Vector3d YDir => _n.CrossProduct(XDir);
        double W => TextEst.Width(_text, _h) * _wf;
        // For justified text the insertion point follows from the alignment point, as after the host adjusts it.
        public Point3d Position
        {
            get
            {
                if (!Anchored) return _pos;
                double dx = _hm == TextHorizontalMode.TextCenter || _hm == TextHorizontalMode.TextMid ? -W / 2 : _hm == TextHorizontalMode.TextRight ? -W : 0;
                double dy = _hm == TextHorizontalMode.TextMid || _vm == TextVerticalMode.TextVerticalMid ? -_h / 2 : _vm == TextVerticalMode.TextTop ? -_h : _vm == TextVerticalMode.TextBottom ? _h / 3 : 0;
                return _align + XDir * dx + YDir * dy;
            }
            set => _pos = value;
        }
        /// <summary>
        /// This stub always picks the text style named Standard, whereas AutoCAD's database
        /// defaults take the drawing's current text style.
        /// </summary>
        internal override void SetDefaults(Database db) { _style = Lookup(db.TextStyleTableId, "Standard"); }
        public override Extents3d GeometricExtents
        {
            get
            {
                var b = new Box();
                double w = _hm == TextHorizontalMode.TextAlign || _hm == TextHorizontalMode.TextFit ? Math.Max(W, _pos.DistanceTo(_align)) : W;
                TextEst.AddRect(ref b, Position, XDir, YDir, 0, w, 0, _h);
                return b.Ext;
            }
        }
        public override void TransformBy(Matrix3d transform)
        {
            Vector3d x = XDir.TransformBy(transform), y = YDir.TransformBy(transform);
            _pos = _pos.TransformBy(transform); _align = _align.TransformBy(transform);
            _n = Ocs.Xform(transform, _n, out _, out _);
            if (y.Length > 0) { _wf *= x.Length / y.Length; _h *= y.Length; }
            _rot = Ocs.Angle(x, _n);
        }
    }

    public class MText : Entity
    {
        string _contents = ""; Point3d _loc; double _th, _rot; ObjectId _style; Vector3d _n = Vector3d.ZAxis;
        public MText() { }
        public string Contents { get => _contents; set => _contents = value ?? ""; }
        public Point3d Location { get => _loc; set => _loc = value; }
        public double TextHeight { get => _th; set => _th = value; }
        public ObjectId TextStyleId { get => _style; set => _style = value; }
        /// <summary>
        /// As with DBText, this takes the Standard style rather than the drawing's current one.
        /// </summary>
        internal override void SetDefaults(Database db) { _style = Lookup(db.TextStyleTableId, "Standard"); }
        // Estimated size: the widest line by the lines at 5/3 of the height apart.
        internal void Size(out double w, out double h)
        {
            // Lines break only at \P and newlines. This stub has no column width, so nothing
            // wraps, unlike AutoCAD's MText, which wraps when a width is set.
            var lines = TextEst.Lines(_contents); w = 0;
            foreach (var l in lines) w = Math.Max(w, TextEst.Width(l, _th));
            h = _th * (1 + 5.0 / 3 * (lines.Length - 1));
        }
        internal Vector3d XDir => Ocs.Dir(_rot, _n);
        internal Vector3d YDir => _n.CrossProduct(XDir);
        public override Extents3d GeometricExtents
        {
            get { Size(out double w, out double h); var b = new Box(); TextEst.AddRect(ref b, _loc, XDir, YDir, 0, w, -h, 0); return b.Ext; }
        }
        public override void TransformBy(Matrix3d transform)
        {
            Vector3d x = XDir.TransformBy(transform), y = YDir.TransformBy(transform);
            _loc = _loc.TransformBy(transform);
            _n = Ocs.Xform(transform, _n, out _, out _);
            _th *= y.Length; _rot = Ocs.Angle(x, _n);
        }
    }

    public class Dimension : Entity
    {
        ObjectId _dimStyle; string _text = ""; bool _dimse1, _dimse2;
        protected Dimension() { }
        public ObjectId DimensionStyle { get => _dimStyle; set => _dimStyle = value; }
        public string DimensionText { get => _text; set => _text = value ?? ""; }
        public bool Dimse1 { get => _dimse1; set => _dimse1 = value; }
        public bool Dimse2 { get => _dimse2; set => _dimse2 = value; }
        public virtual double Measurement => 0;
        internal override void SetDefaults(Database db) { try { _dimStyle = db.Dimstyle; } catch { } }
        // The text as drawn: "<>" (or an empty override) stands for the measurement.
        internal string Shown
        {
            get
            {
                string m = Measurement.ToString("0.##", CultureInfo.InvariantCulture);
                return string.IsNullOrEmpty(_text) ? m : _text.Replace("<>", m);
            }
        }
        internal double TextSize
        {
            get
            {
                try { if (!_dimStyle.IsNull && _dimStyle.GetObject(OpenMode.ForRead) is DimStyleTableRecord r && r.Dimtxt > 0) return r.Dimtxt * (r.Dimscale > 0 ? r.Dimscale : 1); }
                catch { }
                return 2.5;
            }
        }
    }

    public class RotatedDimension : Dimension
    {
        Point3d _x1, _x2, _dl; double _rot;
        public RotatedDimension() { }
        public Point3d XLine1Point { get => _x1; set => _x1 = value; }
        public Point3d XLine2Point { get => _x2; set => _x2 = value; }
        public Point3d DimLinePoint { get => _dl; set => _dl = value; }
        public double Rotation { get => _rot; set => _rot = value; }
        Vector3d Dir => new Vector3d(Math.Cos(_rot), Math.Sin(_rot), 0);
        public override double Measurement => Math.Abs((_x2 - _x1).DotProduct(Dir));
        /// <summary>
        /// These extents cover only the definition points, the dimension line ends and an estimated
        /// text box. They leave out the arrowheads and the extension-line overshoot that AutoCAD's
        /// extents include.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var d = Dir; var b = new Box();
                Point3d e1 = _dl + d * (_x1 - _dl).DotProduct(d), e2 = _dl + d * (_x2 - _dl).DotProduct(d);
                if (!Dimse1) b.Add(_x1);
                if (!Dimse2) b.Add(_x2);
                b.Add(e1); b.Add(e2);
                double th = TextSize, w = TextEst.Width(Shown, th);
                var mid = e1 + (e2 - e1) * 0.5; var up = Vector3d.ZAxis.CrossProduct(d);
                TextEst.AddRect(ref b, mid, d, up, -w / 2, w / 2, th * 0.625, th * 1.625);
                return b.Ext;
            }
        }
        public override void TransformBy(Matrix3d transform)
        {
            var d = Dir.TransformBy(transform);
            _x1 = _x1.TransformBy(transform); _x2 = _x2.TransformBy(transform); _dl = _dl.TransformBy(transform);
            _rot = Math.Atan2(d.Y, d.X);
        }
    }

    // A multileader with MText content: leader lines run from their arrow points to the landing beside the text.
    public class MLeader : Entity
    {
        ObjectId _mlStyle; ContentType _contentType = ContentType.MTextContent; TextAttachmentType _attach = TextAttachmentType.AttachmentMiddleOfBottom;
        LeaderType _leaderType = LeaderType.StraightLeader; bool _annoScale = true, _dogleg = true; double _doglegLength = 0.36;
        string _contents = ""; double _th = 0.18; ObjectId _textStyle; Point3d _textLoc;
        List<Point3d> _arrows = new List<Point3d>();
        public MLeader() { }
        public ObjectId MLeaderStyle { get => _mlStyle; set => _mlStyle = value; }
        public ContentType ContentType { get => _contentType; set => _contentType = value; }
        public TextAttachmentType TextAttachmentType { get => _attach; set => _attach = value; }
        public LeaderType LeaderLineType { get => _leaderType; set => _leaderType = value; }
        public bool EnableAnnotationScale { get => _annoScale; set => _annoScale = value; }
        public bool EnableDogleg { get => _dogleg; set => _dogleg = value; }
        public double DoglegLength { get => _doglegLength; set => _doglegLength = value; }
        public Point3d TextLocation { get => _textLoc; set => _textLoc = value; }
        // The content is copied in and out, as the host does.
        public MText MText
        {
            get => new MText { Contents = _contents, TextHeight = _th, TextStyleId = _textStyle, Location = _textLoc };
            set { _contents = value.Contents; _th = value.TextHeight; _textStyle = value.TextStyleId; }
        }
        public int AddLeaderLine(Point3d point) { _arrows.Add(point); return _arrows.Count - 1; }
        MText Content => MText;
        // Text to the right of the first arrow attaches on its left side, otherwise on its right side.
        double Side => _arrows.Count == 0 || _textLoc.X >= _arrows[0].X ? 1 : -1;
        public Point3d GetLastVertex(int leaderLineIndex)
        {
            if (leaderLineIndex < 0 || leaderLineIndex >= _arrows.Count) throw Err("eInvalidIndex");
            Content.Size(out double w, out double h);
            double s = Side, x = s > 0 ? _textLoc.X : _textLoc.X + w;
            // AttachmentMiddleOfBottom: the middle of the bottom text line.
            double y = _textLoc.Y - h + _th / 2;
            return new Point3d(x - s * (_dogleg ? _doglegLength : 0), y, _textLoc.Z);
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var b = new Box(); var t = Content; t.Size(out double w, out double h);
                Point3d o = Side > 0 ? _textLoc : _textLoc - Vector3d.XAxis * w;
                if (_contents.Length > 0) TextEst.AddRect(ref b, o, Vector3d.XAxis, Vector3d.YAxis, 0, w, -h, 0);
                for (int i = 0; i < _arrows.Count; i++) { b.Add(_arrows[i]); b.Add(GetLastVertex(i)); }
                return b.Ext;
            }
        }
        public override void TransformBy(Matrix3d transform)
        {
            double k = Vector3d.XAxis.TransformBy(transform).Length;
            for (int i = 0; i < _arrows.Count; i++) _arrows[i] = _arrows[i].TransformBy(transform);
            _textLoc = _textLoc.TransformBy(transform); _th *= k; _doglegLength *= k;
        }
    }

    public class MLeaderStyle : DBObject
    {
        public MLeaderStyle() { }
        public string Name { get; set; } = "";
        public double ArrowSize { get; set; } = 0.18;
        public double DoglegLength { get; set; } = 0.36;
        public double TextHeight { get; set; } = 0.18;
        public ObjectId TextStyleId { get; set; }
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddleOfBottom;
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        public bool EnableDogleg { get; set; } = true;
        public bool EnableLanding { get; set; } = true;
        public bool ExtendLeaderToText { get; set; }
        public Color LeaderLineColor { get; set; }
        public Color TextColor { get; set; }
        // Adds this style to the database's multileader style dictionary under the given name.
        public ObjectId PostMLeaderStyleToDb(Database db, string styleName)
        {
            var d = (DBDictionary)db.MLeaderStyleDictionaryId.GetObject(OpenMode.ForWrite);
            Name = styleName;
            return d.SetAt(styleName, this);
        }
    }
}
