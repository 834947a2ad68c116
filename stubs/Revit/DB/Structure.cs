// Stand-in of the Revit API for building and testing without Revit.
// Structural placement kinds of family instances.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralType
{
    NonStructural,
    Beam,
    Column,
}

public enum StructuralWallUsage
{
    NonBearing,
    Bearing,
    Shear,
    Combined,
}
