// Stand-in for the CAD host's Autodesk.AutoCAD.GraphicsInterface, Internal and Windows types (no screen: state
// only), used by the plug-in in src/.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>
    /// Keeps state only for the plug-in's transient, palette and focus calls. TransientManager
    /// records each added drawable once in Shown. PaletteSet lists its palettes, makes the first
    /// one added active, and raises PaletteActivated only when Activate switches to a different
    /// palette.
    /// </summary>
    public class Drawable : Autodesk.AutoCAD.Runtime.RXObject { }

    // Jig previews: the console draws nothing, so the geometry calls only report success.
    public class WorldDraw
    {
        internal WorldDraw() { }
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
    public class WorldGeometry
    {
        internal WorldGeometry() { }
        public bool WorldLine(Point3d startPoint, Point3d endPoint) => true;
        public bool Draw(Drawable value) => value != null;
    }

    public struct FontDescriptor
    {
        internal string TypeFace; internal bool Bold, Italic; internal int CharacterSet, PitchAndFamily;
        public FontDescriptor(string typeface, bool bold, bool italic, int characterSet, int pitchAndFamily)
        { TypeFace = typeface; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily; }
    }

    public enum TransientDrawingMode { DirectTopmost = 4 }

    // Keeps the transients that are shown; nothing is drawn.
    public class TransientManager
    {
        TransientManager() { }
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        internal readonly List<Drawable> Shown = new List<Drawable>();
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || Shown.Contains(drawable)) return false;
            Shown.Add(drawable);
            return true;
        }
        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => Shown.Remove(drawable);
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>
        /// This stub has an empty body, whereas AutoCAD moves keyboard focus to the drawing window
        /// here.
        /// </summary>
        public static void SetFocusToDwgView() { }
        public static bool IsCommandDefined(string cmdName) => Autodesk.AutoCAD.HostMain.IsDefined(cmdName);
    }
}

namespace Autodesk.AutoCAD.Windows
{
    // The host's main frame; the console has none, so its handle is zero.
    public class Window
    {
        internal Window() { }
        public IntPtr Handle => IntPtr.Zero;
    }

    public class Palette
    {
        internal Palette(string name, System.Windows.Forms.Control control) { Name = name; Control = control; }
        public string Name { get; set; }
        internal System.Windows.Forms.Control Control;
    }

    [Flags] public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, NameEditable = 16, Snappable = 32 }
    [Flags] public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000 }
    public enum PaletteSetTitleBarLocation { Left }

    public class PaletteActivatedEventArgs : EventArgs
    {
        internal PaletteActivatedEventArgs(Palette activated) { Activated = activated; }
        public Palette Activated { get; }
    }
    public delegate void PaletteActivatedEventHandler(object sender, PaletteActivatedEventArgs e);

    // A palette set keeps its palettes and window state; nothing is shown in the console.
    public class PaletteSet
    {
        readonly List<Palette> _palettes = new List<Palette>();
        Palette _active;
        /// <summary>
        /// This stub ignores cmd and toolId, whereas AutoCAD's PaletteSet uses the GUID to keep the
        /// set's layout between sessions.
        /// </summary>
        public PaletteSet(string name, string cmd, Guid toolId) { Name = name; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(300, 500);
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Point Location { get; set; }
        public DockSides Dock { get; set; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right;
        public PaletteSetStyles Style { get; set; }
        public PaletteSetTitleBarLocation TitleBarLocation { get; set; }
        public bool KeepFocus { get; set; }
        public int Count => _palettes.Count;
        public event PaletteActivatedEventHandler PaletteActivated;
        public Palette Add(string name, System.Windows.Forms.Control control)
        {
            var p = new Palette(name, control);
            _palettes.Add(p);
            if (_active == null) _active = p;
            return p;
        }
        public void Activate(int index)
        {
            Palette p = _palettes[index], old = _active;
            _active = p;
            if (p != old) PaletteActivated?.Invoke(this, new PaletteActivatedEventArgs(p));
        }
    }
}
