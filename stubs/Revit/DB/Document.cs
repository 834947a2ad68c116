// Stand-in of the Revit API for building and testing without Revit.
// Document: the in-memory model (elements keyed by ElementId), deletion with dependents, purge,
// defaults, warnings, undo history and the per-document UI state (active view, selection).
using System.Collections.Immutable;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB;

public class Document
{
    private readonly SortedDictionary<long, Element> _elements = new();
    private readonly List<UndoRecord> _undo = new();
    private readonly string? _centralPath;
    private readonly Guid _versionGuid = Guid.NewGuid();
    private long _nextId = 1;
    private ImmutableDictionary<ElementTypeGroup, ElementId> _defaultTypes = ImmutableDictionary<ElementTypeGroup, ElementId>.Empty;
    private ImmutableDictionary<BuiltInCategory, ElementId> _defaultFamilyTypes = ImmutableDictionary<BuiltInCategory, ElementId>.Empty;
    private bool _raisingEvent;

    internal Document(Application application, string title, string pathName, string? centralPath, bool isReadOnly)
    {
        App = application;
        Title = title;
        PathName = pathName;
        _centralPath = centralPath;
        IsReadOnly = isReadOnly;
        Worksets = centralPath is null ? Array.Empty<Workset>() : new[] { new Workset("Shared Levels and Grids"), new Workset("Workset1") };
        Create = new Creation.Document(this);
        ProjectInformation = new ProjectInfo(this);
    }

    public string Title { get; }

    /// <summary>Full path of the file, empty for a document never saved.</summary>
    public string PathName { get; }

    /// <summary>The stand-in models project documents only.</summary>
    public bool IsFamilyDocument => false;

    public bool IsWorkshared => _centralPath is not null;

    public bool IsModified { get; private set; }

    /// <summary>True for a document loaded as a link (see RevitLinkInstance): it can be read, not changed.</summary>
    public bool IsLinked { get; internal set; }

    public bool IsReadOnly { get; }

    /// <summary>The stand-in never closes documents, so they stay valid.</summary>
    public bool IsValidObject => true;

    public Guid CreationGUID { get; } = Guid.NewGuid();

    public View? ActiveView => GetElement(ActiveViewId) as View;

    public Creation.Document Create { get; }

    public Settings Settings { get; } = new();

    public PhaseArray Phases => new(_elements.Values.OfType<Phase>());

    public ProjectInfo ProjectInformation { get; }

    public Element? GetElement(ElementId id) =>
        id is not null && _elements.TryGetValue(id.Value, out var element) ? element : null;

    /// <summary>The model is always current (derived values are computed on read); this only checks the context.</summary>
    public void Regenerate() => EnsureModifiable();

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

    /// <summary>Deletes the elements and everything that depends on them; returns all deleted ids.</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        EnsureModifiable();
        var targets = new HashSet<long>();
        foreach (var id in elementIds)
        {
            var element = GetElement(id)
                ?? throw new Exceptions.ArgumentException($"The element {id} does not exist in the document.");
            if (element.DeletionRefusal is { } why)
                throw new Exceptions.ArgumentException($"Element {id} cannot be deleted: {why}");
            targets.Add(id.Value);
        }

        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var element in _elements.Values)
            {
                if (!targets.Contains(element.Id.Value) && element.DependsOn().Any(d => targets.Contains(d.Value)))
                {
                    targets.Add(element.Id.Value);
                    grew = true;
                }
            }
        }

        foreach (var id in targets)
        {
            _elements.Remove(id);
            if (!Changes.Added.Remove(id))
            {
                Changes.Modified.Remove(id);
                Changes.Deleted.Add(id);
            }
        }
        foreach (var survivor in _elements.Values.ToList()) survivor.ClearReferencesTo(targets);
        if (ActiveViewId != ElementId.InvalidElementId && targets.Contains(ActiveViewId.Value)) ActiveViewId = ElementId.InvalidElementId;
        ModelVersion++;
        return targets.Select(id => new ElementId(id)).ToList();
    }

    public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
        _defaultTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) is not null ? id : ElementId.InvalidElementId;

    public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) =>
        _defaultFamilyTypes.TryGetValue((BuiltInCategory)familyCategoryId.Value, out var id) && GetElement(id) is not null
            ? id
            : ElementId.InvalidElementId;

    public Units GetUnits() => new();

    /// <summary>The warnings the model has now (see <see cref="ModelChecks"/>).</summary>
    public IList<FailureMessage> GetWarnings() => ModelChecks.Evaluate(this);

    /// <summary>What a purge would remove now: types, families, materials, appearance assets and patterns nothing uses.</summary>
    public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
    {
        var used = new HashSet<long>(_elements.Values.SelectMany(e => e.Uses()).Select(id => id.Value));
        used.UnionWith(_defaultTypes.Values.Select(id => id.Value));
        var unused = new HashSet<ElementId>();
        foreach (var element in _elements.Values)
        {
            var purgeable = element is ElementType or Family or Material or AppearanceAssetElement
                or LinePatternElement or FillPatternElement;
            if (!purgeable || used.Contains(element.Id.Value) || element.DeletionRefusal is not null) continue;
            var category = element is Family f ? f.FamilyCategory : element.Category?.BuiltInCategory;
            if (categories.Count > 0 && (category is null || !categories.Contains(new ElementId(category.Value)))) continue;
            unused.Add(element.Id);
        }
        return unused;
    }

    /// <summary>Writes one blank PNG of the requested size per view: the stand-in renders nothing.</summary>
    public void ExportImage(ImageExportOptions options) => ImageExport.Run(this, options);

    public ModelPath? GetWorksharingCentralModelPath() => _centralPath is null ? null : new ModelPath(_centralPath);

    public static DocumentVersion GetDocumentVersion(Document document) => new(document._versionGuid, 0);

    // ---------------------------------------------------------------- model plumbing

    internal Application App { get; }

    internal IReadOnlyList<Workset> Worksets { get; }

    internal ElementId ActiveViewId { get; set; } = ElementId.InvalidElementId;

    internal ImmutableArray<ElementId> SelectedIds { get; set; } = ImmutableArray<ElementId>.Empty;

    /// <summary>Bumped on every change, undo and rollback; derived data (room regions) is cached against it.</summary>
    internal long ModelVersion { get; private set; }

    /// <summary>The room regions computed at some model version (see RoomRegions).</summary>
    internal object? RegionCache { get; set; }

    internal IEnumerable<Element> Elements => _elements.Values;

    internal Transaction? ActiveTransaction { get; private set; }

    internal ChangeSet Changes { get; set; } = new();

    internal ElementId AllocateId() => new(_nextId++);

    internal bool Holds(Element element) =>
        _elements.TryGetValue(element.Id.Value, out var held) && ReferenceEquals(held, element);

    internal void EnsureModifiable()
    {
        if (_raisingEvent) throw new Exceptions.InvalidOperationException("The document cannot be modified while it raises an event.");
        if (ActiveTransaction is null) throw new Exceptions.InvalidOperationException("The model can only be changed inside an open transaction.");
    }

    /// <summary>An element created through the API joins the document (needs an open transaction).</summary>
    internal void Add(Element element)
    {
        EnsureModifiable();
        element.CheckJoin();
        _elements[element.Id.Value] = element;
        Changes.Added.Add(element.Id.Value);
        ModelVersion++;
    }

    /// <summary>An element built by a stand-in constructor joins the document. Inside a transaction it is an
    /// ordinary addition; outside one it becomes part of the file as opened: no event, and the undo history
    /// (whose snapshots predate it) is dropped.</summary>
    internal void Seed(Element element)
    {
        if (ActiveTransaction is not null)
        {
            Add(element);
            return;
        }
        if (IsLinked) throw new Exceptions.InvalidOperationException("A linked document cannot be changed.");
        element.CheckJoin();
        _elements[element.Id.Value] = element;
        ChangedAsOpened();
    }

    internal void NoteChange(Element element)
    {
        if (!Holds(element)) throw new Exceptions.InvalidOperationException($"Element {element.Id} is not in the document.");
        EnsureModifiable();
        if (!Changes.Added.Contains(element.Id.Value)) Changes.Modified.Add(element.Id.Value);
        ModelVersion++;
    }

    /// <summary>A stand-in-only change (seeding a parameter): recorded when a transaction is open, else part of the file as opened.</summary>
    internal void NoteSeedChange(Element element)
    {
        if (ActiveTransaction is not null && Holds(element)) NoteChange(element);
        else ChangedAsOpened();
    }

    private void ChangedAsOpened()
    {
        _undo.Clear();
        ModelVersion++;
    }

    internal void OfferDefault(ElementTypeGroup group, ElementId typeId)
    {
        if (GetDefaultElementTypeId(group) == ElementId.InvalidElementId) _defaultTypes = _defaultTypes.SetItem(group, typeId);
    }

    internal void OfferDefaultFamilyType(BuiltInCategory category, ElementId symbolId)
    {
        if (GetDefaultFamilyTypeId(new ElementId(category)) == ElementId.InvalidElementId)
            _defaultFamilyTypes = _defaultFamilyTypes.SetItem(category, symbolId);
    }

    internal ModelState Capture() =>
        new(_elements.Values.Select(e => (e, e.CaptureState())).ToArray(), _defaultTypes, _defaultFamilyTypes);

    internal void Restore(ModelState state)
    {
        _elements.Clear();
        foreach (var (live, saved) in state.Elements)
        {
            live.RestoreState(saved);
            _elements[live.Id.Value] = live;
        }
        _defaultTypes = state.DefaultTypes;
        _defaultFamilyTypes = state.DefaultFamilyTypes;
        if (GetElement(ActiveViewId) is null) ActiveViewId = ElementId.InvalidElementId;
        ModelVersion++;
    }

    // ---------------------------------------------------------------- transactions and undo

    internal void BeginTransaction(Transaction transaction)
    {
        if (IsReadOnly || IsLinked) throw new Exceptions.InvalidOperationException("The document is read-only: transactions cannot be started.");
        if (_raisingEvent) throw new Exceptions.InvalidOperationException("A transaction cannot be started while the document raises an event.");
        if (ActiveTransaction is not null)
            throw new Exceptions.InvalidOperationException("Another transaction is already open.");
        ActiveTransaction = transaction;
        Changes = new ChangeSet();
    }

    internal void EndTransaction()
    {
        ActiveTransaction = null;
        Changes = new ChangeSet();
    }

    internal void PushUndo(UndoRecord record)
    {
        _undo.Add(record);
        IsModified = true;
    }

    internal bool CanUndo => _undo.Count > 0 && ActiveTransaction is null;

    /// <summary>Undoes the last committed transaction (what the posted Undo command does).</summary>
    internal void Undo()
    {
        if (!CanUndo) return;
        var record = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Restore(record.Before);
        IsModified = true;
        RaiseChanged(UndoOperation.TransactionUndone, record.Name, record.Changes.Inverse());
    }

    internal void RaiseChanged(UndoOperation operation, string transactionName, ChangeSet changes)
    {
        _raisingEvent = true;
        try
        {
            App.RaiseDocumentChanged(new DocumentChangedEventArgs(this, operation, transactionName, changes));
        }
        finally
        {
            _raisingEvent = false;
        }
    }
}

public class DocumentVersion
{
    internal DocumentVersion(Guid versionGuid, int numberOfSaves)
    {
        VersionGUID = versionGuid;
        NumberOfSaves = numberOfSaves;
    }

    public Guid VersionGUID { get; }

    public int NumberOfSaves { get; }
}

public class ModelPath
{
    internal ModelPath(string path) => Path = path;

    internal string Path { get; }
}

public static class ModelPathUtils
{
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
}

public class Workset
{
    internal Workset(string name) => Name = name;

    internal string Name { get; }
}

public class FilteredWorksetCollector
{
    private readonly Document _document;

    public FilteredWorksetCollector(Document document) => _document = document;

    /// <summary>All the stand-in's worksets are user worksets.</summary>
    public FilteredWorksetCollector OfKind(WorksetKind kind) => this;

    public IList<Workset> ToWorksets() => _document.Worksets.ToList();
}

/// <summary>Ids added, modified and deleted by a transaction.</summary>
internal sealed class ChangeSet
{
    public HashSet<long> Added { get; init; } = new();

    public HashSet<long> Modified { get; init; } = new();

    public HashSet<long> Deleted { get; init; } = new();

    public bool IsEmpty => Added.Count == 0 && Modified.Count == 0 && Deleted.Count == 0;

    public ChangeSet Copy() => new() { Added = new(Added), Modified = new(Modified), Deleted = new(Deleted) };

    public ChangeSet Inverse() => new() { Added = new(Deleted), Modified = new(Modified), Deleted = new(Added) };
}

/// <summary>Snapshot of a document's model: each live element with a copy of its state.</summary>
internal sealed record ModelState(
    (Element Live, Element Saved)[] Elements,
    ImmutableDictionary<ElementTypeGroup, ElementId> DefaultTypes,
    ImmutableDictionary<BuiltInCategory, ElementId> DefaultFamilyTypes);

internal sealed record UndoRecord(string Name, ModelState Before, ChangeSet Changes);
