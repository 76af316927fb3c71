// Stand-in for AutoCAD.
namespace Autodesk.AutoCAD.ApplicationServices { }
