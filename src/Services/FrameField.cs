/*
 * Two plain data holders: one describes a mappable frame field by key, label, group and
 * explanation; the other carries frame info, frame and template widths, and page numbers needed to
 * compute a field's value.
 */
namespace Peltaren.Services
{
    /// <summary>图框可映射的一个字段（目录见 <see cref="FrameFields.All"/>）。</summary>
    public sealed class FrameField
    {
        public string Key, Label, Group, Why;
    }

    /// <summary>算一个字段值要用的东西：板件 / 图纸数据，外框与模板原宽（算比例），页号。</summary>
    public sealed class FrameResolveArgs
    {
        public ViewFrame.FrameInfo Info;
        public double FrameW, TemplateW;
        public int Page, PageTotal;
    }
}
