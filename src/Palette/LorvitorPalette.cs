/*
 * Holds the state of one dockable palette: the AutoCAD PaletteSet, its WinForms host control, the
 * WPF content root, a timer and the size settings. The class has only fields and an empty
 * constructor, with no behavior of its own.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;

namespace Peltaren.Palette
{
    /// <summary>贴靠式面板的宿主状态：PaletteSet、WinForms 宿主控件和 WPF 内容根，以及面板尺寸设置。</summary>
    public sealed class LorvitorPalette
    {
        /// <summary>面板宽高的上下限。</summary>
        public int MinW = 360;
        public int MinH = 240;
        public int MaxW = 640;
        public int MaxH = 900;

        /// <summary>首次建立时的初始尺寸。</summary>
        public int InitW = 560;
        public int InitH = 480;

        /// <summary>
        /// Both flags default to true; nothing in this class reads them.
        /// </summary>
        public bool FitToContent = true;
        public bool WantCenter = true;

        public PaletteSet Ps;
        public Control Host;             // Docking 宿主
        public System.Windows.FrameworkElement Wpf; // WPF 内容根
        internal System.Windows.Forms.Timer Timer;

        public LorvitorPalette()
        {
        }
    }
}
