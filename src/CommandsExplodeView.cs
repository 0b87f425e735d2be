/*
 * Gives both explode commands the same viewing direction. The current view's direction points from
 * the target toward the camera, so it is normalised and negated to point the way the camera looks.
 * A zero-length direction, or a failure to read the view, falls back to straight down (0,0,-1).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Peltaren
{
    public partial class CommandsExplodeAxis
    {
        // 当前视口的视线方向（相机看向目标，单位向量）；取不到时按俯视 (0,0,-1)
        internal static Vector3d ReadViewDir()
        {
            try
            {
                using (ViewTableRecord v = AcApp.DocumentManager.MdiActiveDocument.Editor.GetCurrentView())
                    if (v.ViewDirection.Length > 1e-9) return v.ViewDirection.GetNormal().Negate();
            }
            catch { }
            return Vector3d.ZAxis.Negate();
        }
    }

    public partial class CommandsExplodeRadial
    {
        static Vector3d ReadViewDir() => CommandsExplodeAxis.ReadViewDir();
    }
}
