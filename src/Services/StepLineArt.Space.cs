using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using ADBT = Autodesk.AutoCAD.EditorInput;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

#pragma warning disable CA1416

namespace Peltaren.Services;

internal static partial class StepLineArt
{

    /// <summary>
    /// Appends the pieces to the given space on the STEP layer, stamps each with the temporary
    /// XData marker and collects their ids. A piece that cannot be appended is disposed.
    /// Returns the number of pieces appended.
    /// </summary>
    private static int AppendExplodedPieces(
        List<Entity> pieces, BlockTableRecord ms,
        Transaction tr, List<ObjectId> outIds)
    {
        int count = 0;
        foreach (var e in pieces)
        {
            try
            {
                e.Layer = "PELTAREN_STEP";
                var id = ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                // The application name must be registered before the XData below refers to it by
                // group code 1001, so this call has to come before setting XData.
                EnsureRegApp(e, AppHwTmp);
                e.XData = new ResultBuffer(
                    new TypedValue(1001, AppHwTmp),
                    new TypedValue(1071, 1));
                outIds.Add(id);
                count++;
            }
            catch
            {
                // The failed piece's id is not collected and it is not counted.
                try { e.Dispose(); }
                catch { }
            }
        }
        return count;
    }

    /// <summary>
    /// True when the layout name is the Model space.
    /// </summary>
    public static bool IsModelSpace(string curLayout)
        => string.Equals(curLayout, "Model", StringComparison.OrdinalIgnoreCase);

    public static bool SpaceAllowsLineArt(out string curLayout, out bool inViewport)
    {
        // Defaults to Model, so if the layout lookup throws, the method returns false.
        curLayout = "Model";
        try { curLayout = LayoutManager.Current.CurrentLayout; }
        catch { }
        inViewport = false;
        // CVPORT 1 is the layout's own paper-space view, so only values above 1 mean a floating
        // viewport is active; any failure leaves this false.
        try { inViewport = Convert.ToInt16(acadApp.GetSystemVariable("CVPORT")) > 1; }
        catch { }
        return !IsModelSpace(curLayout) && inViewport;
    }
}
