/*
 * Plain mutable record pairing an AutoCAD ObjectId with code and name text, defaulting to empty,
 * and a done flag.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Peltaren.Palette;

internal sealed class HwBoardRow
{
    public ObjectId Id;
    public string Code = "";
    public string Name = "";
    public bool Done;
}
