// Stand-in of the Revit API for building and testing without Revit.
// Element and ElementType: identity, category, type, level, parameters, extensible storage, and the
// snapshot/restore hooks the transactions use.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

/// <remarks>
/// Every piece of element state is an immutable value or an immutable collection replaced on write,
/// so a transaction snapshot is a memberwise clone and a rollback copies the fields back.
/// Subclasses follow the same rule: mutable fields hold immutable values only.
/// </remarks>
public class Element
{
    private static readonly ConcurrentDictionary<Type, FieldInfo[]> StateFields = new();

    private readonly BuiltInCategory _category;
    private string _name;
    private ElementId _typeId = ElementId.InvalidElementId;
    private ElementId _levelId = ElementId.InvalidElementId;
    private ElementId _ownerViewId = ElementId.InvalidElementId;
    private ElementId _designOptionId = ElementId.InvalidElementId;
    private ImmutableList<ParameterSlot> _slots = ImmutableList<ParameterSlot>.Empty;
    private ImmutableDictionary<string, object?> _values = ImmutableDictionary<string, object?>.Empty;
    private ImmutableDictionary<Guid, Entity> _entities = ImmutableDictionary<Guid, Entity>.Empty;

    private protected Element(Document document, BuiltInCategory category, string name = "")
    {
        Document = document;
        Id = document.AllocateId();
        _category = category;
        _name = name;
    }

    public Document Document { get; }

    public ElementId Id { get; private set; }

    public virtual string Name
    {
        get => _name;
        set
        {
            ValidateName(value);
            Changing();
            _name = value;
        }
    }

    public Category? Category => Category.GetCategory(Document, _category);

    public ElementId LevelId => _levelId;

    public virtual Location? Location => null;

    public bool ViewSpecific => _ownerViewId != ElementId.InvalidElementId;

    public ElementId OwnerViewId => _ownerViewId;

    public DesignOption? DesignOption => Document.GetElement(_designOptionId) as DesignOption;

    public ParameterSet Parameters => new(_slots.Select(s => new Parameter(this, s)));

    public ElementId GetTypeId() => _typeId;

    public Parameter? get_Parameter(BuiltInParameter parameterId)
    {
        var slot = parameterId == BuiltInParameter.INVALID ? null : _slots.FirstOrDefault(s => s.BuiltIn == parameterId);
        return slot is null ? null : new Parameter(this, slot);
    }

    public Parameter? LookupParameter(string name)
    {
        var slot = _slots.FirstOrDefault(s => s.Definition.Name == name);
        return slot is null ? null : new Parameter(this, slot);
    }

    /// <summary>Axis-aligned box of the element; null for elements without geometry or not shown in <paramref name="view"/>.</summary>
    public BoundingBoxXYZ? get_BoundingBox(View? view) => view is not null && !view.Shows(this) ? null : Bounds();

    /// <summary>Materials named by the element's and its type's material parameter; the stand-in models no paint.</summary>
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
    {
        if (returnPaintMaterials) return new List<ElementId>();
        return new[] { this, Document.GetElement(_typeId) }
            .Select(o => o?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId())
            .Where(id => id is not null && Document.GetElement(id) is Material)
            .Select(id => id!)
            .Distinct()
            .ToList();
    }

    /// <summary>The element's surface area, shared equally by its materials.</summary>
    public double GetMaterialArea(ElementId materialId, bool usePaintMaterial)
    {
        var ids = GetMaterialIds(usePaintMaterial);
        return ids.Contains(materialId) ? SurfaceArea / ids.Count : 0;
    }

    public Entity GetEntity(Schema schema) =>
        _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();

    public void SetEntity(Entity entity)
    {
        if (!entity.IsValid())
            throw new Exceptions.ArgumentException("The entity is not valid.");
        Changing();
        _entities = _entities.SetItem(entity.Schema!.GUID, entity.Copy());
    }

    /// <summary>Stand-in only: gives the element a project parameter, as binding one to its category would.</summary>
    public Parameter AddParameter(string name, StorageType storageType, ForgeTypeId? dataType = null, object? value = null) =>
        AddSlot(ParameterCatalog.User(name, storageType, dataType), value);

    /// <summary>Stand-in only: gives the element a built-in parameter its family defines (e.g. DOOR_WIDTH on a door type).</summary>
    public Parameter AddParameter(BuiltInParameter parameterId, object? value = null) =>
        AddSlot(ParameterCatalog.Slot(parameterId), value);

    private Parameter AddSlot(ParameterSlot slot, object? value)
    {
        if (_slots.Any(s => s.Key == slot.Key || s.Definition.Name == slot.Definition.Name))
            throw new Exceptions.ArgumentException($"The element already has the parameter '{slot.Definition.Name}'.");
        if (value is not null && !ParameterCatalog.Fits(slot.Storage, value))
            throw new Exceptions.ArgumentException($"The value does not fit a {slot.Storage} parameter.");
        Document.NoteSeedChange(this);
        _slots = _slots.Add(slot);
        _values = _values.SetItem(slot.Key, value);
        return new Parameter(this, slot);
    }

    // ---------------------------------------------------------------- model plumbing

    private protected void InitType(ElementId typeId) => _typeId = typeId;

    private protected void InitLevel(ElementId levelId) => _levelId = levelId;

    private protected void InitOwnerView(ElementId viewId) => _ownerViewId = viewId;

    private protected void InitDesignOption(DesignOption? option) => _designOptionId = option?.Id ?? ElementId.InvalidElementId;

    /// <summary>Records that the element is about to change (needs an open transaction).</summary>
    private protected void Changing() => Document.NoteChange(this);

    /// <summary>Gives the element a built-in parameter: stored (with an initial value) or derived (read/write).</summary>
    private protected void Declare(
        BuiltInParameter parameter,
        object? initial = null,
        Func<Element, object?>? read = null,
        Func<Element, object?, bool>? write = null,
        Func<Element, bool>? readOnlyWhen = null,
        Func<Element, object?, bool>? accepts = null)
    {
        var slot = ParameterCatalog.Slot(parameter, read, write, readOnlyWhen, accepts);
        _slots = _slots.Add(slot);
        _values = _values.SetItem(slot.Key, initial);
    }

    /// <summary>Sets the name without the checks of the Name setter (fresh elements and copies).</summary>
    private protected void Rename(string name) => _name = name;

    private protected T? Stored<T>(BuiltInParameter parameter) =>
        _values.TryGetValue(parameter.ToString(), out var v) && v is T t ? t : default;

    private protected void Store(BuiltInParameter parameter, object? value) =>
        _values = _values.SetItem(parameter.ToString(), value);

    internal object? ReadParameter(ParameterSlot slot) =>
        slot.Read is { } read ? read(this) : _values.GetValueOrDefault(slot.Key);

    internal bool WriteParameter(ParameterSlot slot, object? value)
    {
        Changing();
        if (slot.Write is { } write) return write(this, value);
        _values = _values.SetItem(slot.Key, value);
        return true;
    }

    /// <summary>Checks run when the element joins the document (names that must be unique...).</summary>
    internal virtual void CheckJoin()
    {
    }

    internal virtual void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new Exceptions.ArgumentException("The name cannot be empty.");
    }

    /// <summary>Levels, grids, views and types keep their names unique within <paramref name="sameScope"/>.</summary>
    private protected void RequireUniqueName<T>(string name, Func<T, bool> sameScope) where T : Element
    {
        if (Document.Elements.OfType<T>().Any(o => !ReferenceEquals(o, this) && sameScope(o) && o.Name == name))
            throw new Exceptions.ArgumentException($"The name '{name}' is already in use.");
    }

    /// <summary>First "<paramref name="stem"/>N" (N from 1) that no element of type T in the document is named.</summary>
    private protected static string FreeName<T>(Document document, string stem, Func<T, bool>? scope = null) where T : Element
    {
        var names = document.Elements.OfType<T>().Where(e => scope?.Invoke(e) ?? true).Select(e => e.Name).ToHashSet();
        var n = 1;
        while (names.Contains(stem + n)) n++;
        return stem + n;
    }

    /// <summary>Why the element cannot be deleted, or null.</summary>
    internal virtual string? DeletionRefusal => null;

    /// <summary>Elements this one is deleted with.</summary>
    internal virtual IEnumerable<ElementId> DependsOn()
    {
        if (_typeId != ElementId.InvalidElementId) yield return _typeId;
        if (_levelId != ElementId.InvalidElementId) yield return _levelId;
        if (_ownerViewId != ElementId.InvalidElementId) yield return _ownerViewId;
    }

    /// <summary>Everything this element refers to (what keeps another element from being unused).</summary>
    internal virtual IEnumerable<ElementId> Uses()
    {
        foreach (var id in DependsOn()) yield return id;
        if (_designOptionId != ElementId.InvalidElementId) yield return _designOptionId;
        foreach (var slot in _slots.Where(s => s.Storage == StorageType.ElementId))
            if (ReadParameter(slot) is ElementId id && id != ElementId.InvalidElementId)
                yield return id;
    }

    /// <summary>Resets stored ElementId parameters that pointed at deleted elements (a wall's top level becomes none).</summary>
    internal void ClearReferencesTo(ISet<long> deleted)
    {
        foreach (var slot in _slots.Where(s => s.Storage == StorageType.ElementId && s.Read is null))
        {
            if (_values.GetValueOrDefault(slot.Key) is ElementId id && deleted.Contains(id.Value))
            {
                Changing();
                _values = _values.SetItem(slot.Key, ElementId.InvalidElementId);
            }
        }
    }

    internal virtual BoundingBoxXYZ? Bounds() => null;

    internal virtual double SurfaceArea => 0;

    /// <summary>Whether move/copy/rotate apply to this element.</summary>
    internal virtual bool CanTransform => false;

    internal virtual void ApplyTransform(Transform transform) =>
        throw new Exceptions.ArgumentException($"Element {Id} cannot be moved, copied or rotated.");

    /// <summary>Adjusts a fresh copy (new id) before it joins the document: unique names, numbers.</summary>
    internal virtual void PrepareCopy()
    {
    }

    /// <summary>Runs once a copy has joined the document (elements it owns get copies of their own).</summary>
    internal virtual void Copied()
    {
    }

    internal Element CaptureState() => (Element)MemberwiseClone();

    internal void RestoreState(Element saved)
    {
        foreach (var field in StateFields.GetOrAdd(GetType(), FieldsOf))
            field.SetValue(this, field.GetValue(saved));
    }

    internal Element Duplicate()
    {
        var copy = (Element)MemberwiseClone();
        copy.Id = Document.AllocateId();
        return copy;
    }

    private static FieldInfo[] FieldsOf(Type type)
    {
        var fields = new List<FieldInfo>();
        for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
            fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsInitOnly));
        return fields.ToArray();
    }
}

public class ElementType : Element
{
    private readonly string _familyName;

    private protected ElementType(Document document, BuiltInCategory category, string familyName, string name)
        : base(document, category, name)
    {
        _familyName = familyName;
    }

    public virtual string FamilyName => _familyName;

    /// <summary>System families (walls, floors, view types...) keep at least one type each.</summary>
    internal virtual bool IsSystemType => true;

    internal override void CheckJoin() => ValidateName(Name);

    internal override void ValidateName(string name)
    {
        base.ValidateName(name);
        RequireUniqueName<ElementType>(name, o => o.GetType() == GetType() && o.Category?.BuiltInCategory == Category?.BuiltInCategory && o.FamilyName == FamilyName);
    }

    internal override string? DeletionRefusal =>
        IsSystemType && !Document.Elements.OfType<ElementType>().Any(o => !ReferenceEquals(o, this) && o.GetType() == GetType() && o.FamilyName == FamilyName)
            ? "the last type of a system family cannot be deleted."
            : null;
}

public class Category
{
    private Category(BuiltInCategory category)
    {
        BuiltInCategory = category;
        // "OST_StructuralFraming" -> "Structural Framing".
        Name = string.Join(' ', System.Text.RegularExpressions.Regex.Split(category.ToString()["OST_".Length..],
            "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])"));
        CategoryType = category switch
        {
            BuiltInCategory.OST_Views or BuiltInCategory.OST_Sheets or BuiltInCategory.OST_Schedules
                or BuiltInCategory.OST_ProjectInformation or BuiltInCategory.OST_Materials => CategoryType.Internal,
            BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids or BuiltInCategory.OST_TitleBlocks
                or BuiltInCategory.OST_TextNotes or BuiltInCategory.OST_Dimensions or BuiltInCategory.OST_RoomTags
                or BuiltInCategory.OST_DoorTags or BuiltInCategory.OST_WindowTags or BuiltInCategory.OST_DetailComponents
                or BuiltInCategory.OST_Viewports or BuiltInCategory.OST_ScheduleGraphics or BuiltInCategory.OST_RasterImages
                or BuiltInCategory.OST_FilledRegion => CategoryType.Annotation,
            _ => CategoryType.Model,
        };
    }

    public string Name { get; }

    public BuiltInCategory BuiltInCategory { get; }

    public CategoryType CategoryType { get; }

    public static Category? GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.Get(categoryId);

    internal static Category Of(BuiltInCategory category) => new(category);
}

public class Categories : IEnumerable<Category>
{
    private readonly Dictionary<BuiltInCategory, Category> _all = Enum.GetValues<BuiltInCategory>()
        .Where(c => c != BuiltInCategory.INVALID)
        .ToDictionary(c => c, Category.Of);

    internal Categories()
    {
    }

    internal Category? Get(BuiltInCategory category) => _all.GetValueOrDefault(category);

    public IEnumerator<Category> GetEnumerator() => _all.Values.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Settings
{
    internal Settings()
    {
    }

    public Categories Categories { get; } = new();
}

/// <summary>The elements an external command receives (the stand-in hands commands an empty set).</summary>
public class ElementSet : IEnumerable<Element>
{
    private readonly List<Element> _elements = new();

    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The categories of the selection, handed to command availability checks (empty in the stand-in).</summary>
public class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _categories = new();

    public IEnumerator<Category> GetEnumerator() => _categories.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
