/*
 * Holds plain serializable data with no behaviour: anchor positions for a preview image along with
 * its width and height, and the wizard's hole-template drafts grouped in a versioned store. List
 * and dictionary properties start initialised, so objects built in code or read from JSON that
 * lacks those keys hold empty collections rather than null. Scalar defaults likewise fill values
 * absent from the data.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using GdiRectangle = System.Drawing.Rectangle;
using MessageBox = System.Windows.MessageBox;
using NPoint = Autodesk.AutoCAD.Geometry.Point2d;
using NRect = Autodesk.AutoCAD.DatabaseServices.Extents2d;
using Newtonsoft.Json;
using Peltaren;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>
    /// 孔图面板里显示的 sidecar 数据（= GUI/marker_viz_tool.html 读写那份 JSON）。
    /// 坐标系：P=0，sign=+1（面板里不能改号）；
    /// 线性 X = s + 0.5mm 、尺寸线/ 数值 / 基准线 Y = offset_y；
    /// OBB 旋转各向 = mesh 长轴 + θ_rot，圆形 rot 在面板里按 0 显示但保有不变。
    /// </summary>
    public class VizAnchor
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Size { get; set; } = 13; // 只保留兼容，面板里不再使用。
        /// <summary>对齐 Cefsharp marker_viz_tool.coordLabelAlign（中心/左右上下中心），读入时保留，不改。</summary>
        public string Align { get; set; }
    }

    public class VizAnchorFile
    {
        public double W { get; set; }
        public double H { get; set; }
        public Dictionary<string, VizAnchor> Anchors { get; set; } = new Dictionary<string, VizAnchor>();
    }

    /// <summary>向导「新建图谱」里的一个孔位（对应 holes_catalog.json 一个 slot）。</summary>
    public class HoleTemplateSlotData
    {
        /// <summary>
        /// Stored as the enum member's name string, defaulting to Through.
        /// </summary>
        public string Kind { get; set; } = Services.HoleLibrary.HoleKind.Through.ToString();
        public int PrecedingGapN { get; set; } = 1;
        public double GapMmOverride { get; set; } = -1;   // <0 表示走 PrecedingGapN × 26
        public Dictionary<string, double> Params { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>向导一份草稿：起点/孔位/参考线；保存成 holes_catalog.json。</summary>
    public class HoleTemplateData
    {
        public string Name { get; set; } = "";
        public double StartToFirstMm { get; set; } = 37;
        public bool CenterLocked { get; set; }
        public double MidlineLen { get; set; }
        public List<HoleTemplateSlotData> Slots { get; set; } = new List<HoleTemplateSlotData>();
        /// <summary>
        /// Defaults to the construction time; a value present in the JSON replaces it when read.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>常用孔图谱储存：%APPDATA%\Peltaren\HoleViz\hole_templates.json。</summary>
    public class HoleTemplateStore
    {
        /// <summary>
        /// A newly created store starts at 1; a stored value replaces it on read.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<HoleTemplateData> Templates { get; set; } = new List<HoleTemplateData>();
    }
}
