// Stand-in for the CAD host's Autodesk.AutoCAD.ApplicationServices (documents, system variables, windows) and
// Autodesk.AutoCAD.Runtime command attributes, used by the plug-in in src/.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication { void Initialize(); void Terminate(); }
    [Flags] public enum CommandFlags { Modal = 0, UsePickSet = 2, Redraw = 4 }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }
    /// <summary>
    /// In this stub the exception carries only a message such as "eInvalidInput", while AutoCAD's
    /// Runtime.Exception carries an ErrorStatus value.
    /// </summary>
    public class Exception : System.Exception { public Exception(string message) : base(message) { } }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        internal readonly Dictionary<Type, object> CommandObjects = new Dictionary<Type, object>();
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event EventHandler ImpliedSelectionChanged;
        /// <summary>
        /// This locks nothing, because the returned lock's Dispose is empty. In AutoCAD, the lock
        /// gives the caller write access to the document until it is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);
        // The string runs after the current command; a space or newline acts as Enter.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand arguments are ignored here. In
            // AutoCAD they control activating the document, finishing work in an inactive document
            // and echoing the string.
            Autodesk.AutoCAD.HostInput.Send(command);
        }
        internal void OnCommandEnded(string name) { CommandEnded?.Invoke(this, new CommandEventArgs(name)); }
        internal void OnCommandCancelled(string name) { CommandCancelled?.Invoke(this, new CommandEventArgs(name)); }
        internal void OnCommandFailed(string name) { CommandFailed?.Invoke(this, new CommandEventArgs(name)); }
        internal void OnImpliedSelectionChanged() { ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty); }
    }
    public class DocumentLock : IDisposable { public void Dispose() { } }

    public class DocumentCollection
    {
        readonly List<Document> _docs = new List<Document>();
        public Document MdiActiveDocument { get; private set; }
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        internal void Add(Document doc)
        {
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            Activate(doc);
        }
        // The user switches to another open drawing.
        internal void Activate(Document doc)
        {
            MdiActiveDocument = doc;
            HostApplicationServices.WorkingDatabase = doc.Database;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        }
        internal void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            if (MdiActiveDocument == doc) MdiActiveDocument = _docs.Count > 0 ? _docs[_docs.Count - 1] : null;
            doc.Database.Dispose();
        }
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    // The old-namespace Application: the Core.Application members that src reaches through it.
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => Core.Application.ShowModalWindow(formToShow);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>
        /// The version is fixed at 24.3 here, whereas AutoCAD reports the version of the running
        /// release.
        /// </summary>
        public static Version Version => new Version(24, 3);
        // No main window exists in the console host: its handle is zero.
        public static Autodesk.AutoCAD.Windows.Window MainWindow { get; } = new Autodesk.AutoCAD.Windows.Window();
        public static event EventHandler Idle;
        public static event EventHandler QuitWillStart;
        internal static void RaiseIdle() { Raise(Idle); }
        internal static void RaiseQuitWillStart() { Raise(QuitWillStart); }
        static void Raise(EventHandler h)
        {
            if (h == null) return;
            foreach (EventHandler d in h.GetInvocationList())
                try { d(null, EventArgs.Empty); } catch (System.Exception ex) { Console.Write("\n" + ex); }
        }

        // WPF does not run in this host (Mono has none): the window is not shown.
        public static bool? ShowModalWindow(System.Windows.Window formToShow)
        {
            Console.Write("\n[host] A modal window cannot open in the console host; it returns no result.");
            return null;
        }
        public static void ShowModelessWindow(System.Windows.Window formToShow)
        {
            Console.Write("\n[host] A modeless window cannot open in the console host.");
        }
        public static void ShowAlertDialog(string message) { Console.Write("\n[alert] " + message); }

        // ---- system variables ----
        static readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["FILEDIA"] = (short)1, ["CMDDIA"] = (short)1, ["CMDECHO"] = (short)1, ["OSMODE"] = (short)4133,
            ["3DOSMODE"] = (short)11, ["POLARMODE"] = (short)0, ["UCSFOLLOW"] = (short)0, ["UCSNAME"] = "",
            ["CVPORT"] = (short)2, ["PICKFIRST"] = (short)1, ["VSCURRENT"] = "2dWireframe", ["LOCALE"] = "ENU", ["WIPEOUTFRAME"] = (short)1,
        };
        static readonly Dictionary<string, Func<object>> ReadOnly = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["ACADVER"] = () => "24.3s (console stand-in)", ["PRODUCT"] = () => "AutoCAD", ["PROGRAM"] = () => "acad",
            ["ACADPREFIX"] = () => AppDomain.CurrentDomain.BaseDirectory,
            ["CMDACTIVE"] = () => (short)(Autodesk.AutoCAD.HostMain.CommandDepth > 0 ? 1 : 0),
            ["SCREENSIZE"] = () => new Point2d(1920, 1080),
            ["DWGNAME"] = () => Path.GetFileName(DocName()),
            ["DWGPREFIX"] = () => { string d = Path.GetDirectoryName(Path.GetFullPath(DocName())); return d.EndsWith(Path.DirectorySeparatorChar.ToString()) ? d : d + Path.DirectorySeparatorChar; },
            ["VIEWDIR"] = () => { using (var v = DocumentManager.MdiActiveDocument.Editor.GetCurrentView()) { var d = v.ViewDirection; return new Point3d(d.X, d.Y, d.Z); } },
            ["INSUNITS"] = () => (short)ActiveDb().Insunits,
            ["LTSCALE"] = () => ActiveDb().Ltscale,
        };
        static string DocName() => DocumentManager.MdiActiveDocument?.Name ?? "Drawing1.dwg";
        static Database ActiveDb() => DocumentManager.MdiActiveDocument.Database;

        /// <summary>
        /// Only the names in the two tables exist here, and any other name throws, while AutoCAD
        /// defines many more system variables.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            if (ReadOnly.TryGetValue(name ?? "", out var f)) return f();
            if (name != null && Vars.TryGetValue(name, out var v)) return v;
            throw new Autodesk.AutoCAD.Runtime.Exception("eInvalidInput");
        }
        public static void SetSystemVariable(string name, object value)
        {
            if (string.Equals(name, "INSUNITS", StringComparison.OrdinalIgnoreCase)) { ActiveDb().Insunits = (UnitsValue)Convert.ToInt32(value); return; }
            if (string.Equals(name, "LTSCALE", StringComparison.OrdinalIgnoreCase)) { ActiveDb().Ltscale = Convert.ToDouble(value); return; }
            if (name == null || !Vars.TryGetValue(name, out var old) || value == null) throw new Autodesk.AutoCAD.Runtime.Exception("eInvalidInput");
            try { Vars[name] = Convert.ChangeType(value, old.GetType(), System.Globalization.CultureInfo.InvariantCulture); }
            catch (System.Exception) { throw new Autodesk.AutoCAD.Runtime.Exception("eInvalidInput"); }
        }
    }
}
