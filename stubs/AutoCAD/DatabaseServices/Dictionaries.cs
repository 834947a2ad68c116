// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Dictionaries and the non-graphical objects kept in them: extended records with their typed data,
// layouts, visual styles, image definitions; also the annotation scales of the drawing.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly struct DBDictionaryEntry
{
    internal DBDictionaryEntry(string key, ObjectId value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }

    public ObjectId Value { get; }
}

/// <summary>Named objects, sorted by key (keys compare without regard to case).</summary>
public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private SortedDictionary<string, ObjectId> _entries = new(StringComparer.OrdinalIgnoreCase);

    public int Count => Live().Count();

    public bool Contains(string entryName) => _entries.TryGetValue(entryName, out var id) && !id.IsErased;

    public ObjectId GetAt(string entryName) =>
        Contains(entryName) ? _entries[entryName] : throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No entry '{entryName}'.");

    /// <summary>Adds the object under the key (it joins the database if new); an object already there is erased.</summary>
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        if (!IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        }

        if (string.IsNullOrEmpty(searchKey))
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "A dictionary key cannot be empty.");
        }

        Modifying();
        return SetAtInternal(searchKey, newValue);
    }

    internal ObjectId SetAtInternal(string key, DBObject value)
    {
        ModifyingInternally();
        if (_entries.TryGetValue(key, out var old) && old.Resolve() is { IsErased: false } previous && previous != value)
        {
            previous.ModifyingInternally();
            previous.SetErasedInternally(true);
            Db!.RaiseErased(previous, true);
        }

        var id = value.IsResident ? value.ObjectId : Db!.Register(value, ObjectId);
        _entries[key] = id;
        return id;
    }

    private IEnumerable<DBDictionaryEntry> Live() =>
        _entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value));

    public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live().ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override string DxfName => "DICTIONARY";
}

public readonly struct TypedValue
{
    public TypedValue(int typeCode, object? value)
    {
        TypeCode = (short)typeCode;
        Value = value;
    }

    public short TypeCode { get; }

    public object? Value { get; }
}

/// <summary>A list of typed values.</summary>
public sealed class ResultBuffer : IEnumerable, IDisposable
{
    private readonly List<TypedValue> _values;

    public ResultBuffer(params TypedValue[] values) => _values = new List<TypedValue>(values);

    public TypedValue[] AsArray() => _values.ToArray();

    public IEnumerator GetEnumerator() => _values.GetEnumerator();

    public void Dispose()
    {
    }
}

/// <summary>A record of typed data kept in a dictionary.</summary>
public sealed class Xrecord : DBObject
{
    private TypedValue[]? _data;

    /// <summary>The data: a new buffer on each read, null when empty.</summary>
    public ResultBuffer? Data
    {
        get => _data is null ? null : new ResultBuffer(_data);
        set
        {
            Modifying();
            _data = value?.AsArray();
        }
    }

    internal override string DxfName => "XRECORD";
}

/// <summary>A layout tab (the Model tab or a paper layout) and the block that holds its entities.</summary>
public sealed class Layout : DBObject
{
    private string _name = string.Empty;
    private bool _modelType;
    private ObjectId _block;
    private int _tabOrder;
    private Point2d _paperSize;

    internal Layout(string name, bool modelType, int tabOrder, Point2d paperSize)
    {
        _name = name;
        _modelType = modelType;
        _tabOrder = tabOrder;
        _paperSize = paperSize;
    }

    public string LayoutName => _name;

    public bool ModelType => _modelType;

    public ObjectId BlockTableRecordId => _block;

    public int TabOrder => _tabOrder;

    /// <summary>Paper width and height, in millimetres.</summary>
    public Point2d PlotPaperSize => _paperSize;

    /// <summary>The viewports on the layout.</summary>
    public ObjectIdCollection GetViewports() =>
        new((_block.Resolve() as BlockTableRecord)?.Entities().OfType<Viewport>().Select(v => v.ObjectId).ToArray() ?? Array.Empty<ObjectId>());

    internal void SetBlock(ObjectId block) => _block = block;

    internal override string DxfName => "LAYOUT";
}

public sealed class DBVisualStyle : DBObject
{
    internal DBVisualStyle(string name) => Name = name;

    public string Name { get; }

    internal override string DxfName => "VISUALSTYLE";
}

/// <summary>Definition of a raster image file.</summary>
public sealed class RasterImageDef : DBObject
{
    private string _source = string.Empty;

    public string SourceFileName
    {
        get => _source;
        set
        {
            Modifying();
            _source = value ?? string.Empty;
        }
    }

    /// <summary>The image dictionary of the drawing, or null when it has none.</summary>
    public static ObjectId GetImageDictionary(Database database) => database.NamedEntry("ACAD_IMAGE_DICT");

    /// <summary>Creates the image dictionary under the named objects dictionary.</summary>
    public static ObjectId CreateImageDictionary(Database database)
    {
        var nod = (DBDictionary)database.NamedObjectsDictionaryId.Resolve()!;
        return nod.Contains("ACAD_IMAGE_DICT") ? nod.GetAt("ACAD_IMAGE_DICT") : nod.SetAtInternal("ACAD_IMAGE_DICT", new DBDictionary());
    }

    internal override string DxfName => "IMAGEDEF";
}

public abstract class ObjectContext
{
    public abstract string Name { get; }
}

public sealed class AnnotationScale : ObjectContext
{
    internal AnnotationScale(string name) => Name = name;

    public override string Name { get; }
}

public sealed class ObjectContextCollection : IEnumerable
{
    private readonly List<ObjectContext> _items;

    internal ObjectContextCollection(List<ObjectContext> items) => _items = items;

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public sealed class ObjectContextManager
{
    private readonly Dictionary<string, ObjectContextCollection> _collections;

    internal ObjectContextManager(Dictionary<string, ObjectContextCollection> collections) => _collections = collections;

    /// <summary>The named collection (annotation scales are "ACDB_ANNOTATIONSCALES"), or null.</summary>
    public ObjectContextCollection? GetContextCollection(string collectionName) =>
        _collections.TryGetValue(collectionName, out var collection) ? collection : null;
}

/// <summary>
/// The layouts of the active drawing. A layout created here gets its paper-space block at once;
/// the stand-in does not roll layout creation back with a transaction.
/// </summary>
public sealed class LayoutManager
{
    public static LayoutManager Current { get; } = new();

    private static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
        ?? throw new Runtime.Exception(ErrorStatus.InvalidContext);

    private static DBDictionary Layouts => (DBDictionary)Db.LayoutDictionaryId.Resolve()!;

    public bool LayoutExists(string name) => Layouts.Contains(name);

    public ObjectId GetLayoutId(string name) => Layouts.Contains(name) ? Layouts.GetAt(name) : ObjectId.Null;

    public ObjectId CreateLayout(string name)
    {
        if (LayoutExists(name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey);
        var db = Db;
        var blocks = (BlockTable)db.BlockTableId.Resolve()!;
        var block = new BlockTableRecord();
        block.SetNameInternally("*Paper_Space" + Layouts.Count);
        var blockId = blocks.AddInternal(block);
        var layout = new Layout(name, false, Layouts.Count, new Point2d(297, 210));
        var layoutId = Layouts.SetAtInternal(name, layout);
        layout.SetBlock(blockId);
        block.SetLayout(layoutId);
        return layoutId;
    }
}
