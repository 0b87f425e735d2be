/*
 * Holds candidate tag and attribute names for several XML layouts of panel data, one static class
 * per layout, plus a keyword test that sorts a face name into back, front or side. Each array
 * lists alternative names for a single value. Apart from FaceWords, the classes hold only these
 * arrays and a few constants, with no logic of their own. Each array field is readonly, but its
 * elements are not, so writing into an array changes the names seen by every caller in the
 * assembly.
 */
namespace Peltaren
{
    /// <summary>
    /// 识图 XML 的标签词典。
    /// 以候选渐进匹配取代硬编码标签名。
    /// </summary>
    internal static class KdtTags
    {
        /// <summary>
        /// Root candidate for this layout; the other KdtTags arrays name panel fields, outline
        /// vertices and parameters.
        /// </summary>
        public static readonly string[] RootName = { "KDTPanelFormat" };
        public static readonly string[] PlateTag = { "PANEL" };
        public static readonly string[] FeatureTag = { "CAD" };
        public static readonly string[] LenTag = { "PanelLength" };
        public static readonly string[] WidTag = { "PanelWidth" };
        public static readonly string[] ThkTag = { "PanelThickness" };
        public static readonly string[] NameTag = { "PanelName" };
        public static readonly string[] OrderTag = { "PanelOrderName" };
        public static readonly string[] OutlineTag = { "PanelOutline" };
        public static readonly string[] VertexTag = { "Vertex" };
        public static readonly string[] ParamsTag = { "Params" };
        public static readonly string[] ParamTag = { "Param" };
        public static readonly string[] TypeTag = { "TypeName", "Type" };
        /// <summary>
        /// X1, Y1 and Z1 come before the bare axis names. PZTag also contains Z, the same string as
        /// in FzTag, so both lists can match one name.
        /// </summary>
        public static readonly string[] FxTag = { "X1", "X", "PosX" };
        public static readonly string[] FyTag = { "Y1", "Y", "PosY" };
        public static readonly string[] FzTag = { "Z1", "Z", "PosZ" };
        public static readonly string[] DiaTag = { "Diameter", "Dia", "D" };
        public static readonly string[] DepthTag = { "Depth", "Dep", "Deep" };
        public static readonly string[] QuadTag = { "Quadrant", "Quad" };
        /// <summary>
        /// Start and end coordinates: only the start names carry an alternative spelling, StartX
        /// and StartY.
        /// </summary>
        public static readonly string[] PBxTag = { "BeginX", "StartX" };
        public static readonly string[] PByTag = { "BeginY", "StartY" };
        public static readonly string[] PExTag = { "EndX" };
        public static readonly string[] PEyTag = { "EndY" };
        public static readonly string[] PWidthTag = { "Width", "ToolWidth" };
        public static readonly string[] PZTag = { "Z", "BeginZ", "EntryZ" };
    }

    internal static class GenericTags
    {
        public static readonly string[] PlateTag = { "Plate", "Board", "Panel" };
        /// <summary>
        /// Length is read from width and width from depth, the same mapping PatchTags uses. Width
        /// also appears in WidTag, so a lookup through either list can land on that name.
        /// </summary>
        public static readonly string[] LenTag = { "width", "length", "len" };
        public static readonly string[] WidTag = { "depth", "width", "w2" };
        public static readonly string[] ThkTag = { "height", "thickness", "thick", "h" };
        public static readonly string[] NameTag = { "plateNickName", "nickName", "name" };
        public static readonly string[] NumberTag = { "plateNumber", "number", "no" };
        public static readonly string[] HoleTag = { "Hole", "DrillHole" };
        public static readonly string[] SlotTag = { "Slotting", "Slot", "Groove" };
        public static readonly string[] PointTag = { "point", "pos", "position" };
        public static readonly string[] DirTag = { "drillDirection", "dir", "direction" };
        public static readonly string[] DiaTag = { "diameter", "dia", "size" };
        /// <summary>
        /// Depth also opens WidTag, so the same attribute name sits in a panel-dimension list and a
        /// hole-depth list.
        /// </summary>
        public static readonly string[] DepthTag = { "depth", "dep", "deep" };
    }

    internal static class PlateTags
    {
        /// <summary>
        /// Names for the layout rooted at Plate; here height and thickness are the only
        /// alternatives for the third dimension.
        /// </summary>
        public static readonly string[] RootName = { "Plate" };
        public static readonly string[] NameTag = { "plateNickName", "nickName", "name" };
        public static readonly string[] NumberTag = { "plateNumber", "number", "no" };
        public static readonly string[] WidthTag = { "width" };
        public static readonly string[] DepthTag = { "depth" };
        public static readonly string[] HeightTag = { "height", "thickness" };
        public static readonly string[] HoleEl = { "Hole" };
        public static readonly string[] SlotEl = { "Slotting" };
        public static readonly string[] OutlineEl = { "Point" };          // 轮廓元素
        public static readonly string[] PtAttr = { "point" };
        public static readonly string[] DirAttr = { "drillDirection" };
        public static readonly string[] DirFlag = { "direction" };
        public static readonly string[] DiaAttr = { "diameter", "dia" };
        /// <summary>
        /// Each slot coordinate accepts a prefixed form and a short form, for example
        /// slottingStartX or startX.
        /// </summary>
        public static readonly string[] SlStartX = { "slottingStartX", "startX" };
        public static readonly string[] SlStartY = { "slottingStartY", "startY" };
        public static readonly string[] SlStartZ = { "slottingStartZ", "startZ" };
        public static readonly string[] SlEndX = { "slottingEndX", "endX" };
        public static readonly string[] SlEndY = { "slottingEndY", "endY" };
        public static readonly string[] SlEndZ = { "slottingEndZ", "endZ" };
        public static readonly string[] SlWidth = { "slottingWidth" };
        public static readonly string[] SlDepth = { "slottingDepth" };
        public static readonly string[] PsAttr = { "positionSide" };
        public static readonly string[] OutStart = { "startPoint" };
        public static readonly string[] OutEnd = { "endPoint" };
        public static readonly string[] OutCenter = { "center" };
        public static readonly string[] OutRadius = { "radius" };
        public static readonly string[] OutArcDir = { "arcDirection" };
    }

    internal static class NanxingTags
    {
        // 雕刻机类型码
        public const int TypeSideHole = 1;
        /// <summary>
        /// Face hole and slot codes follow the side-hole code of 1, and the three values are
        /// distinct.
        /// </summary>
        public const int TypeFaceHole = 2;
        public const int TypeSlot = 4;

        public static readonly string[] RootName = { "Root" };
        public static readonly string[] PanelEl = { "Panel" };
        public static readonly string[] MachEl = { "Machining" };
        public static readonly string[] ProjectEl = { "Project" };

        public static readonly string[] NameTag = { "Name" };
        /// <summary>
        /// A panel number may come from ID or Flag.
        /// </summary>
        public static readonly string[] NumberTag = { "ID", "Flag" };
        public static readonly string[] LenTag = { "Length" };
        public static readonly string[] WidTag = { "Width" };
        public static readonly string[] ThkTag = { "Thickness" };
        public static readonly string[] XTag = { "X" };
        public static readonly string[] YTag = { "Y" };
        public static readonly string[] ZTag = { "Z" };
        public static readonly string[] FaceTag = { "Face" };
        public static readonly string[] TypeTag = { "Type" };
        public static readonly string[] DiaTag = { "Diameter", "Dia" };
        public static readonly string[] DepthTag = { "Depth" };
        public static readonly string[] EndXTag = { "EndX" };
        public static readonly string[] EndYTag = { "EndY" };
        /// <summary>
        /// The slot width shares the string Width with WidTag above.
        /// </summary>
        public static readonly string[] SlotWTag = { "Width" };    // 槽宽
    }

    internal static class PatchTags
    {
        /// <summary>
        /// The root may be patchs or patch, and the dimensions map width to length, depth to width
        /// and height to thickness, as in GenericTags.
        /// </summary>
        public static readonly string[] RootName = { "patchs", "patch" };
        public static readonly string[] PlateEl = { "plate" };
        public static readonly string[] HoleEl = { "hole" };
        public static readonly string[] LenTag = { "width" };
        public static readonly string[] WidTag = { "depth" };
        public static readonly string[] ThkTag = { "height" };
        public static readonly string[] NameTag = { "plateNickName", "nickName", "name" };
        /// <summary>
        /// Number candidates share no string with NameTag, so name and number cannot come from the
        /// same attribute.
        /// </summary>
        public static readonly string[] NumberTag = { "numberCode", "newNumberCode", "plateNumber" };
        public static readonly string[] PtAttr = { "point" };
        public static readonly string[] DirAttr = { "drillDirection" };
        public static readonly string[] DiaAttr = { "diameter", "dia" };
        public static readonly string[] DepthAttr = { "depth" };
        /// <summary>
        /// Alternative container names for slot data, in plural and singular spellings.
        /// </summary>
        public static readonly string[] SlotBox = { "slotLines", "slottings", "grooves", "slotting", "slotLine", "groove" };
    }

    /// <summary>
    /// 面关键词探测：按面名把孔分到正面/反面/横向。
    /// </summary>
    internal static class FaceWords
    {
        /// <summary>
        /// Entries must be lowercase or caseless, because HasAny lowercases only the searched text,
        /// so an upper-case entry would never match.
        /// </summary>
        private static readonly string[] Back = { "back", "rear", "背", "后" };
        /// <summary>
        /// 竖 alone already covers 竖孔, and vertical hole needs its space, so Vertical_Hole does not
        /// count as front.
        /// </summary>
        private static readonly string[] Front = { "vertical hole", "front", "正面", "竖孔", "竖" };
        private static readonly string[] Side = { "horizontal", "side", "edge", "横", "侧" };

        /// <summary>
        /// Substring test: the text is lowercased with invariant rules and searched ordinally, so
        /// "Back Face" matches back. Null or empty text gives false.
        /// </summary>
        public static bool HasAny(string text, string[] words)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string lower = text.ToLowerInvariant();
            for (int i = 0; i < words.Length; i++)
            {
                // Because matches fall inside words, one name can pass several tests: "backside"
                // contains back and side, so IsBack and IsSide are both true and the caller's
                // order of checks decides.
                if (lower.IndexOf(words[i], System.StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        public static bool IsBack(string typeName)
        {
            return HasAny(typeName, Back);
        }

        public static bool IsFront(string typeName)
        {
            return HasAny(typeName, Front);
        }

        public static bool IsSide(string typeName)
        {
            return HasAny(typeName, Side);
        }
    }
}
