/*
 * Adds one circle to a block table record in the caller's transaction, returning 1 on success or 0
 * on failure so counts can be summed.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;


namespace Peltaren.Services
{
    public static partial class StepAssembly
    {
        /// <summary>
        /// Falls back to PreviewLayer when layer is null.
        /// </summary>
        private static int AddCircle(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms,
            Point3d c, Vector3d n, double r, DemoResult dr, string? layer = null, List<Entity>? bag = null)
        {
            // A failure returns 0 and records a message only while dr.Problems holds fewer than
            // five entries.
            try { var ci = new Circle(c, n, r); ci.Layer = layer ?? PreviewLayer; ms.AppendEntity(ci); tr.AddNewlyCreatedDBObject(ci, true); bag?.Add(ci); return 1; }
            catch (System.Exception ex) { if (dr.Problems.Count < 5) dr.Problems.Add($"孔心圆：{ex.Message}"); return 0; }
        }
    }
}
