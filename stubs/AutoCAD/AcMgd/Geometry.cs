// Stand-in for AutoCAD: a 3D point.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
    }
}
