// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Enumerations. Where a value is stored in drawings (lineweights in hundredths of a millimetre,
// INSUNITS codes, DXF group codes, MTEXT attachment and hatch boundary flags) it follows the DXF format.
namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode
{
    ForRead = 0,
    ForWrite = 1,
    ForNotify = 2,
}

public enum LineWeight
{
    ByLineWeightDefault = -3,
    ByBlock = -2,
    ByLayer = -1,
    LineWeight000 = 0,
    LineWeight005 = 5,
    LineWeight009 = 9,
    LineWeight013 = 13,
    LineWeight015 = 15,
    LineWeight018 = 18,
    LineWeight020 = 20,
    LineWeight025 = 25,
    LineWeight030 = 30,
    LineWeight035 = 35,
    LineWeight040 = 40,
    LineWeight050 = 50,
    LineWeight053 = 53,
    LineWeight060 = 60,
    LineWeight070 = 70,
    LineWeight080 = 80,
    LineWeight090 = 90,
    LineWeight100 = 100,
    LineWeight106 = 106,
    LineWeight120 = 120,
    LineWeight140 = 140,
    LineWeight158 = 158,
    LineWeight200 = 200,
    LineWeight211 = 211,
}

/// <summary>Drawing units (the INSUNITS codes).</summary>
public enum UnitsValue
{
    Undefined = 0,
    Inches = 1,
    Feet = 2,
    Millimeters = 4,
    Centimeters = 5,
    Meters = 6,
    Kilometers = 7,
    Decimeters = 14,
}

public enum AttachmentPoint
{
    TopLeft = 1,
    TopCenter = 2,
    TopRight = 3,
    MiddleLeft = 4,
    MiddleCenter = 5,
    MiddleRight = 6,
    BottomLeft = 7,
    BottomCenter = 8,
    BottomRight = 9,
    BaseLeft = 10,
    BaseCenter = 11,
    BaseRight = 12,
}

public enum XrefStatus
{
    NotAnXref = 0,
    Resolved = 1,
}

public enum FileOpenMode
{
    OpenForReadAndAllShare = 3,
}

public enum DuplicateRecordCloning
{
    /// <summary>A record of the same name in the destination is kept and used instead.</summary>
    Ignore = 1,
}

public enum HatchPatternType
{
    PreDefined = 1,
}

[Flags]
public enum HatchLoopTypes
{
    Default = 0,
    External = 1,
    Polyline = 2,
    Derived = 4,
    Textbox = 8,
    Outermost = 16,
}

/// <summary>DXF group codes.</summary>
public enum DxfCode
{
    Text = 1,
    ExtendedDataRegAppName = 1001,
}

public enum DwgVersion
{
    Current = 0,
}
