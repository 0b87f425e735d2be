/*
 * Plain data holders for hole records, a panel's frame and faces, and 2D view profiles made of
 * polylines and circles, each flagged as hidden or not. The only logic is PanelFrame.GetFace,
 * which looks up a face plane by normal direction.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Peltaren.Services
{
    public class HoleRec
    {
        public Point3d Center;
        public Vector3d Axis;
        public HoleLibrary.HoleKind Kind;
        public double OpenDia=0, InnerDia=0, Depth=0;
        public string BlockName;
        public bool Through;
        public string Src = ""; // контекст для дебага (трасса/вид)
    }

    public class PanelFrame
    {
        public Point3d Center;
        public Vector3d U,V,N; public double Lu,Lv,T;
        public List<Plane> Faces = new List<Plane>();
        /// <summary>
        /// Takes the first face whose normal is parallel or opposite to n within 1e-3, so either of
        /// two opposite faces can match and list order decides which one is returned. If none
        /// match, the result is null.
        /// </summary>
        public Plane GetFace(Vector3d n) => Faces.FirstOrDefault(p => p.Normal.IsParallelTo(n, new Tolerance(1e-3,1e-3)) || p.Normal.IsParallelTo(n.Negate(), new Tolerance(1e-3,1e-3)));
    }

    public class ProjectedEntity { public Entity Entity; public bool Visible; }
    public class BandSymbol { public Point3d P1,P2;}
    public class ProfilePoly
    {
        public List<Point2d> Pts = new List<Point2d>();
        public bool Closed;
        public bool Hidden;   // прихована геометрія
    }
    public class ProfileCircle
    {
        public double Uc, Vc, R;
        public bool Hidden;   // прихований circle
    }
    public class ViewProfile
    {
        public List<ProfilePoly>   Polys   = new List<ProfilePoly>();
        public List<ProfileCircle> Circles = new List<ProfileCircle>();
    }
}
