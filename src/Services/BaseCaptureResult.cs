/*
 * Holds the outcome of capturing an insertion base: a success flag, the local base offset, an
 * optional leader angle and length factor, and a message.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    public sealed class BaseCaptureResult
    {
        public bool Ok;
        // Insertion base offset.
        public Vector3d LocalOffset;
        // Optional leader direction.
        public bool LeaderSet;
        public double LeaderDeg;
        public double LeaderLenK;
        public string Message;
    }
}
