// Stand-in of the Revit API for building and testing without Revit.
// Views: plans, isometric 3D views, sheets (with title block, viewports and placed schedules) and
// schedules, plus the view family types they are made from. Nothing is drawn.
using System.Collections.Immutable;

namespace Autodesk.Revit.DB;

public class ViewFamilyType : ElementType
{
    /// <summary>Stand-in only: the type new views of <paramref name="viewFamily"/> are created from.</summary>
    public ViewFamilyType(Document document, string name, ViewFamily viewFamily)
        : base(document, BuiltInCategory.INVALID, viewFamily.ToString(), name)
    {
        ViewFamily = viewFamily;
        document.Seed(this);
    }

    public ViewFamily ViewFamily { get; }
}

public class View : Element
{
    private DisplayStyle _displayStyle = DisplayStyle.HLR;

    private protected View(Document document, BuiltInCategory category, ViewType viewType) : base(document, category)
    {
        ViewType = viewType;
    }

    public ViewType ViewType { get; }

    /// <summary>The stand-in has no view templates.</summary>
    public bool IsTemplate => false;

    public ElementId ViewTemplateId => ElementId.InvalidElementId;

    /// <summary>The level of a plan; null for other views.</summary>
    public Level? GenLevel => this is ViewPlan ? Document.GetElement(LevelId) as Level : null;

    /// <summary>Every view the stand-in makes can be exported.</summary>
    public bool CanBePrinted => true;

    public DisplayStyle DisplayStyle
    {
        get => _displayStyle;
        set
        {
            Changing();
            _displayStyle = value;
        }
    }

    /// <summary>
    /// DetailLevel is always Medium and has no setter in this stub, unlike Revit, where each view
    /// keeps its own detail level and it can be set.
    /// </summary>
    public ViewDetailLevel DetailLevel => ViewDetailLevel.Medium;

    internal override void ValidateName(string name)
    {
        base.ValidateName(name);
        RequireUniqueName<View>(name, v => v.ViewType == ViewType);
    }

    /// <summary>What a view-filtered collector returns: the view's own annotation, plus the model elements it shows.</summary>
    internal bool Shows(Element element)
    {
        if (element is ElementType || element is View) return false;
        if (element.ViewSpecific) return element.OwnerViewId == Id;
        return element.Category?.CategoryType is CategoryType.Model or CategoryType.Annotation && ShowsModel(element);
    }

    private protected virtual bool ShowsModel(Element element) => false;

    private protected static ViewFamilyType TypeOf(Document document, ElementId viewFamilyTypeId, params ViewFamily[] families) =>
        document.GetElement(viewFamilyTypeId) is ViewFamilyType type && families.Contains(type.ViewFamily)
            ? type
            : throw new Exceptions.ArgumentException($"{viewFamilyTypeId} is not a view type of {string.Join(" or ", families)}.");
}

public class ViewPlan : View
{
    private ViewPlan(Document document, ViewFamilyType type, Level level)
        : base(document, BuiltInCategory.OST_Views, type.ViewFamily switch
        {
            ViewFamily.CeilingPlan => ViewType.CeilingPlan,
            ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
            _ => ViewType.FloorPlan,
        })
    {
        InitType(type.Id);
        InitLevel(level.Id);
        var name = level.Name;
        for (var n = 1; document.Elements.OfType<View>().Any(v => v.ViewType == ViewType && v.Name == name); n++)
            name = $"{level.Name} ({n})";
        Rename(name);
    }

    /// <summary>A plan of the level, named after it.</summary>
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        var type = TypeOf(document, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.StructuralPlan);
        var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException($"{levelId} is not a level.");
        var plan = new ViewPlan(document, type, level);
        document.Add(plan);
        return plan;
    }

    /// <summary>A plan shows what stands on its level, and what belongs to no level (grids).</summary>
    private protected override bool ShowsModel(Element element) =>
        element.LevelId == LevelId || element.LevelId == ElementId.InvalidElementId;
}

public class View3D : View
{
    private View3D(Document document, ViewFamilyType type) : base(document, BuiltInCategory.OST_Views, ViewType.ThreeD)
    {
        InitType(type.Id);
        Rename(FreeName<View>(document, "3D View ", v => v.ViewType == ViewType.ThreeD));
    }

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        var view = new View3D(document, TypeOf(document, viewFamilyTypeId, ViewFamily.ThreeDimensional));
        document.Add(view);
        return view;
    }

    /// <summary>The stand-in makes isometric views only.</summary>
    public bool IsPerspective => false;

    private protected override bool ShowsModel(Element element) => element.Category?.CategoryType == CategoryType.Model;
}

public class ViewSheet : View
{
    private string _sheetNumber;

    private ViewSheet(Document document) : base(document, BuiltInCategory.OST_Sheets, ViewType.DrawingSheet)
    {
        Rename("Unnamed");
        var numbers = document.Elements.OfType<ViewSheet>().Select(s => s.SheetNumber).ToHashSet();
        var n = 101;
        while (numbers.Contains($"A{n}")) n++;
        _sheetNumber = $"A{n}";
    }

    /// <summary>A sheet with the title block <paramref name="titleBlockTypeId"/> on it (none for InvalidElementId).</summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        FamilySymbol? titleBlock = null;
        if (titleBlockTypeId != ElementId.InvalidElementId)
        {
            titleBlock = document.GetElement(titleBlockTypeId) as FamilySymbol;
            if (titleBlock?.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                throw new Exceptions.ArgumentException($"{titleBlockTypeId} is not a title block type.");
        }
        var sheet = new ViewSheet(document);
        document.Add(sheet);
        if (titleBlock is not null) FamilyInstance.OnSheet(document, titleBlock, sheet);
        return sheet;
    }

    public string SheetNumber
    {
        get => _sheetNumber;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new Exceptions.ArgumentException("The sheet number cannot be empty.");
            if (Document.Elements.OfType<ViewSheet>().Any(s => !ReferenceEquals(s, this) && s.SheetNumber == value))
                throw new Exceptions.ArgumentException($"The sheet number '{value}' is already in use.");
            Changing();
            _sheetNumber = value;
        }
    }

    /// <summary>The paper, in feet: the stand-in's sheets are all 841 x 594 mm.</summary>
    public BoundingBoxUV Outline => new(0, 0, 841 / 304.8, 594 / 304.8);

    /// <summary>Sheet names need not be unique (their numbers must).</summary>
    internal override void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new Exceptions.ArgumentException("The name cannot be empty.");
    }
}

public class ViewSchedule : View
{
    private readonly BuiltInCategory _scheduled;
    private ImmutableList<string> _fields = ImmutableList<string>.Empty;
    private ImmutableList<int> _sortFields = ImmutableList<int>.Empty;
    private bool _itemized = true;

    private ViewSchedule(Document document, BuiltInCategory scheduled) : base(document, BuiltInCategory.OST_Schedules, ViewType.Schedule)
    {
        _scheduled = scheduled;
        var stem = (Category.GetCategory(document, scheduled)?.Name ?? "Multi-Category") + " Schedule ";
        Rename(FreeName<View>(document, stem, v => v.ViewType == ViewType.Schedule));
    }

    /// <summary>A schedule of the elements of <paramref name="categoryId"/>, with no fields yet.</summary>
    public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
    {
        var category = (BuiltInCategory)categoryId.Value;
        // A category id that names no category throws here, InvalidElementId included, unlike
        // Revit, where InvalidElementId creates a multi-category schedule.
        if (Category.GetCategory(document, category) is null)
            throw new Exceptions.ArgumentException($"{categoryId} is not a category.");
        var schedule = new ViewSchedule(document, category);
        document.Add(schedule);
        return schedule;
    }

    public ScheduleDefinition Definition => new(this);

    internal IReadOnlyList<string> Fields => _fields;

    /// <summary>What can be scheduled: "Count" and the parameters of the category's elements and their types.</summary>
    internal IEnumerable<string> SchedulableNames()
    {
        var elements = Document.Elements.Where(e => e.Category?.BuiltInCategory == _scheduled).ToList();
        // Names come only from parameters of elements already in the document, so a category with
        // no elements offers just Count, unlike Revit, which lists the category's schedulable
        // parameters whether or not any element exists.
        return elements.SelectMany(e => e.Parameters).Select(p => p.Definition.Name).Prepend("Count").Distinct().Order(StringComparer.Ordinal);
    }

    internal int AddField(string name)
    {
        Changing();
        _fields = _fields.Add(name);
        return _fields.Count - 1;
    }

    internal void AddSort(int field)
    {
        if (field < 0 || field >= _fields.Count) throw new Exceptions.ArgumentException("The field is not in the schedule.");
        Changing();
        _sortFields = _sortFields.Add(field);
    }

    internal bool Itemized
    {
        get => _itemized;
        set
        {
            Changing();
            _itemized = value;
        }
    }
}

public class ScheduleDefinition
{
    private readonly ViewSchedule _schedule;

    internal ScheduleDefinition(ViewSchedule schedule) => _schedule = schedule;

    public bool IsItemized
    {
        get => _schedule.Itemized;
        set => _schedule.Itemized = value;
    }

    public IList<SchedulableField> GetSchedulableFields() => _schedule.SchedulableNames().Select(n => new SchedulableField(n)).ToList();

    /// <summary>
    /// Any name is added without checking that it is among GetSchedulableFields, unlike Revit,
    /// which throws for a field the schedule cannot hold.
    /// </summary>
    public ScheduleField AddField(SchedulableField schedulableField) =>
        new(new ScheduleFieldId(_schedule.AddField(schedulableField.Name)));

    public void AddSortGroupField(ScheduleSortGroupField sortGroupField) => _schedule.AddSort(sortGroupField.FieldId.Index);
}

public class SchedulableField
{
    internal SchedulableField(string name) => Name = name;

    internal string Name { get; }

    public string GetName(Document document) => Name;
}

public class ScheduleField
{
    internal ScheduleField(ScheduleFieldId fieldId) => FieldId = fieldId;

    public ScheduleFieldId FieldId { get; }
}

public class ScheduleFieldId
{
    internal ScheduleFieldId(int index) => Index = index;

    internal int Index { get; }
}

public class ScheduleSortGroupField
{
    public ScheduleSortGroupField(ScheduleFieldId fieldId) => FieldId = fieldId;

    internal ScheduleFieldId FieldId { get; }
}

/// <summary>A view placed on a sheet (the stand-in keeps no position on the paper).</summary>
public class Viewport : Element
{
    private Viewport(Document document, ViewSheet sheet, View view) : base(document, BuiltInCategory.OST_Viewports)
    {
        ViewId = view.Id;
        InitOwnerView(sheet.Id);
    }

    public ElementId ViewId { get; }

    /// <summary>A view goes on one sheet only; sheets and schedules are not placed through viewports.</summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet
        && document.GetElement(viewId) is View view and not ViewSheet and not ViewSchedule
        && !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Exceptions.ArgumentException($"The view {viewId} cannot be placed on the sheet {viewSheetId}.");
        var viewport = new Viewport(document, (ViewSheet)document.GetElement(viewSheetId)!, (View)document.GetElement(viewId)!);
        document.Add(viewport);
        return viewport;
    }

    internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Append(ViewId);
}

/// <summary>A schedule placed on a sheet (the stand-in keeps no position on the paper).</summary>
public class ScheduleSheetInstance : Element
{
    private ScheduleSheetInstance(Document document, ViewSheet sheet, ViewSchedule schedule)
        : base(document, BuiltInCategory.OST_ScheduleGraphics)
    {
        ScheduleId = schedule.Id;
        InitOwnerView(sheet.Id);
    }

    public ElementId ScheduleId { get; }

    public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
    {
        var sheet = document.GetElement(viewSheetId) as ViewSheet ?? throw new Exceptions.ArgumentException($"{viewSheetId} is not a sheet.");
        var schedule = document.GetElement(scheduleId) as ViewSchedule ?? throw new Exceptions.ArgumentException($"{scheduleId} is not a schedule.");
        var instance = new ScheduleSheetInstance(document, sheet, schedule);
        document.Add(instance);
        return instance;
    }

    internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Append(ScheduleId);
}
