using System.Collections.Generic;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Tests
{
    /// <summary>Drawings opened in the host stand-in as its console does, and answers queued for the prompts.</summary>
    internal static class TestHost
    {
        public static Document Open(string name = "Drawing.dwg")
        {
            var doc = new Document(new Database(true, true), name);
            AcApp.DocumentManager.Add(doc);
            return doc;
        }

        public static void Activate(Document doc) => AcApp.DocumentManager.Activate(doc);

        public static void Close(Document doc) => AcApp.DocumentManager.Close(doc);

        /// <summary>What a run writes to the command line (Editor.WriteMessage goes to standard output).</summary>
        public static string Output(System.Action run)
        {
            var w = new System.IO.StringWriter();
            System.IO.TextWriter old = System.Console.Out;
            System.Console.SetOut(w);
            try { run(); } finally { System.Console.SetOut(old); }
            return w.ToString();
        }

        /// <summary>Answers for the next prompts, one a line, as typed at the console.</summary>
        public static void Answer(params string[] lines) => HostInput.PushFront(lines);

        /// <summary>A solid box between two corners in model space, as the console's BOX makes it.</summary>
        public static ObjectId Box(Database db, Point3d a, Point3d b)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var s = new Solid3d();
                s.CreateBox(System.Math.Abs(b.X - a.X), System.Math.Abs(b.Y - a.Y), System.Math.Abs(b.Z - a.Z));
                s.TransformBy(Matrix3d.Displacement(new Vector3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2)));
                var id = ms.AppendEntity(s);
                tr.AddNewlyCreatedDBObject(s, true);
                tr.Commit();
                return id;
            }
        }
    }

    /// <summary>Tests that use the host's active drawing or its input run one at a time.</summary>
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }
}
