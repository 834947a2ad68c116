// Stand-in of the Revit API for building and testing without Revit.
// Enumerations: the members the add-in uses plus those the stand-in model itself produces.
// Numeric values are the stand-in's own (categories and parameters are negative, so
// new ElementId(category) never collides with an element id).
namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -3000,
    OST_Floors,
    OST_Roofs,
    OST_Ceilings,
    OST_Doors,
    OST_Windows,
    OST_Columns,
    OST_StructuralColumns,
    OST_StructuralFraming,
    OST_StructuralFoundation,
    OST_Rooms,
    OST_Areas,
    OST_MEPSpaces,
    OST_Furniture,
    OST_FurnitureSystems,
    OST_Casework,
    OST_GenericModel,
    OST_PlumbingFixtures,
    OST_LightingFixtures,
    OST_ElectricalFixtures,
    OST_ElectricalEquipment,
    OST_MechanicalEquipment,
    OST_SpecialityEquipment,
    OST_Stairs,
    OST_StairsRailing,
    OST_Ramps,
    OST_CurtainWallPanels,
    OST_CurtainWallMullions,
    OST_Levels,
    OST_Grids,
    OST_Views,
    OST_Sheets,
    OST_Schedules,
    OST_TitleBlocks,
    OST_TextNotes,
    OST_Dimensions,
    OST_RoomTags,
    OST_DoorTags,
    OST_WindowTags,
    OST_DetailComponents,
    OST_Lines,
    OST_RoomSeparationLines,
    OST_Toposolid,
    OST_Site,
    OST_Planting,
    OST_Parking,
    OST_DuctCurves,
    OST_PipeCurves,
    OST_CableTray,
    OST_Conduit,
    OST_Rebar,
    OST_Mass,
    OST_ProjectInformation,
    OST_Materials,
    OST_Viewports,
    OST_ScheduleGraphics,
    OST_RvtLinks,
    OST_RasterImages,
    OST_IOSModelGroups,
    OST_FilledRegion,
}

public enum BuiltInParameter
{
    INVALID = -1,
    ALL_MODEL_MARK = -4000,
    CURVE_ELEM_LENGTH,
    WALL_USER_HEIGHT_PARAM,
    WALL_BASE_OFFSET,
    WALL_HEIGHT_TYPE,
    WALL_TOP_OFFSET,
    WALL_STRUCTURAL_USAGE_PARAM,
    FLOOR_HEIGHTABOVELEVEL_PARAM,
    FLOOR_PARAM_IS_STRUCTURAL,
    HOST_AREA_COMPUTED,
    FLOOR_ATTR_DEFAULT_THICKNESS_PARAM,
    ROOF_ATTR_DEFAULT_THICKNESS_PARAM,
    CEILING_HEIGHTABOVELEVEL_PARAM,
    ROOF_LEVEL_OFFSET_PARAM,
    ROOM_NAME,
    ROOM_NUMBER,
    ROOM_AREA,
    INSTANCE_SILL_HEIGHT_PARAM,
    INSTANCE_ELEVATION_PARAM,
    FAMILY_TOP_LEVEL_PARAM,
    FAMILY_TOP_LEVEL_OFFSET_PARAM,
    FAMILY_BASE_LEVEL_OFFSET_PARAM,
    DOOR_WIDTH,
    DOOR_HEIGHT,
    CASEWORK_WIDTH,
    CASEWORK_HEIGHT,
    GENERIC_WIDTH,
    GENERIC_HEIGHT,
    MATERIAL_ID_PARAM,
}

public enum StorageType
{
    None,
    Integer,
    Double,
    String,
    ElementId,
}

/// <summary>
/// Revit also has Invalid, numbered 0, and AnalyticalModel, so Model is 1 in Revit but 0 here.
/// </summary>
public enum CategoryType
{
    Model,
    Annotation,
    Internal,
}

public enum ElementTypeGroup
{
    WallType,
    FloorType,
    RoofType,
    CeilingType,
    TextNoteType,
}

public enum WallKind
{
    Basic,
    Curtain,
    Stacked,
}

public enum FamilyPlacementType
{
    OneLevelBased,
    OneLevelBasedHosted,
    ViewBased,
    CurveBased,
    CurveBasedDetail,
    CurveDrivenStructural,
    Adaptive,
}

public enum CurveElementType
{
    ModelCurve,
    DetailCurve,
}

/// <summary>
/// Each member's integer value follows its order in this list, so casts to int differ from Revit's
/// numbering, and Revit kinds such as DraftingView and Legend do not exist here.
/// </summary>
public enum ViewType
{
    Undefined,
    FloorPlan,
    CeilingPlan,
    EngineeringPlan,
    AreaPlan,
    Elevation,
    Section,
    Detail,
    ThreeD,
    Walkthrough,
    Schedule,
    DrawingSheet,
    ProjectBrowser,
    SystemBrowser,
    Internal,
}

public enum ViewFamily
{
    FloorPlan,
    CeilingPlan,
    StructuralPlan,
    ThreeDimensional,
}

public enum DisplayStyle
{
    HLR,
    Shading,
    ShadingWithEdges,
    FlatColors,
    Realistic,
}

/// <summary>
/// Revit also has Undefined as 0, so Coarse, Medium and Fine are 1 to 3 in Revit but 0 to 2 here.
/// </summary>
public enum ViewDetailLevel
{
    Coarse,
    Medium,
    Fine,
}

public enum ExportRange
{
    SetOfViews,
}

public enum ZoomFitType
{
    FitToPage,
}

public enum FitDirectionType
{
    Horizontal,
}

public enum ImageResolution
{
    DPI_150,
}

public enum ImageFileType
{
    PNG,
}

public enum TransactionStatus
{
    Uninitialized,
    Started,
    RolledBack,
    Committed,
}

/// <summary>The stand-in only reports warnings: nothing it checks is an error.</summary>
public enum FailureSeverity
{
    Warning,
}

public enum FailureProcessingResult
{
    Continue,
    ProceedWithRollBack,
}

/// <summary>What a DocumentChanged event reports. The stand-in has no redo, so it never raises TransactionRedone.</summary>
public enum UndoOperation
{
    TransactionCommitted,
    TransactionUndone,
    TransactionRedone,
}

public enum WorksetKind
{
    UserWorkset,
}
