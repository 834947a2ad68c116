// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Database: one drawing held in memory. Objects are kept by handle; the symbol tables, the named-object
// dictionary (layouts, groups, styles, visual styles), model and paper space and the header variables
// are built like a new drawing's. Committed transactions are filed in an undo history that UNDO Mark /
// Back rewinds.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database : IDisposable
{
    /// <summary>
    /// Keeps every object of one drawing in a map keyed by handle, with handles handed out in order
    /// from 1. Register makes an object resident and reports it to the innermost transaction as
    /// new. BeforeChange records an object's prior state in that transaction before a change, and
    /// SetHeader does the same for the header variables. Journal files each committed set of
    /// changes. UndoBack restores those entries in reverse order, detaches the objects they
    /// appended, and raises the erase and modify events as it goes.
    /// </summary>
    private static long _nextUnmanaged = 0x10000;

    private static readonly (string Name, string Comments)[] KnownLinetypes =
    {
        ("BORDER", "Border __ __ . __ __ . __ __ . __ __ . __ __ ."),
        ("CENTER", "Center ____ _ ____ _ ____ _ ____ _ ____ _ ____"),
        ("DASHDOT", "Dash dot __ . __ . __ . __ . __ . __ . __ . __"),
        ("DASHED", "Dashed __ __ __ __ __ __ __ __ __ __ __ __ __ _"),
        ("DIVIDE", "Divide ____ . . ____ . . ____ . . ____ . . ____"),
        ("DOT", "Dot . . . . . . . . . . . . . . . . . . . . . . . ."),
        ("HIDDEN", "Hidden __ __ __ __ __ __ __ __ __ __ __ __ __ __"),
        ("PHANTOM", "Phantom ______  __  __  ______  __  __  ______"),
    };

    private readonly Dictionary<long, DBObject> _objects = new();
    private readonly List<UndoEntry> _undo = new();
    private readonly HeaderVars _header = new();
    private long _nextHandle = 1;
    private ObjectContextManager _contexts = new(new Dictionary<string, ObjectContextCollection>());
    private AnnotationScale? _cannoscale;

    /// <summary>Header variables (undone with the objects).</summary>
    private sealed class HeaderVars
    {
        public ObjectId Clayer;
        public ObjectId Celtype;
        public ObjectId Textstyle;
        public ObjectId Dimstyle;
        public ObjectId CurrentLayout;
        public UnitsValue Insunits = UnitsValue.Millimeters;
        public int Lunits = 2;
        public int Luprec = 4;
        public double Ltscale = 1;
        public double Dimscale = 1;
        public double Textsize = 2.5;
        public int Cvport = 2;
    }

    private sealed record UndoEntry(bool IsMark, List<(object Target, object?[] State)> Before, List<DBObject> Appended);

    /// <param name="buildDefaultDrawing">True for a new drawing's contents; false for an empty database.</param>
    /// <param name="noDocument">Whether the database belongs to no document (no effect in the stand-in).</param>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        UnmanagedObject = (nint)Interlocked.Increment(ref _nextUnmanaged);
        if (buildDefaultDrawing)
        {
            BuildDefault();
        }
    }

    public TransactionManager TransactionManager { get; }

    /// <summary>A number unique to this database while it lives.</summary>
    public nint UnmanagedObject { get; }

    public string Filename { get; internal set; } = string.Empty;

    /// <summary>
    /// AutoCAD gives the version of the file the drawing was read from; here it is always the
    /// current version, since no file is read.
    /// </summary>
    public DwgVersion OriginalFileVersion => DwgVersion.Current;

    public string FingerprintGuid { get; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";

    /// <summary>When the drawing was last changed (the outermost commit that changed something).</summary>
    public DateTime Tdupdate { get; private set; } = DateTime.Now;

    public ObjectContextManager ObjectContextManager => _contexts;

    public AnnotationScale Cannoscale => _cannoscale ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "No annotation scale.");

    public ObjectId BlockTableId { get; private set; }

    public ObjectId LayerTableId { get; private set; }

    public ObjectId LinetypeTableId { get; private set; }

    public ObjectId TextStyleTableId { get; private set; }

    public ObjectId DimStyleTableId { get; private set; }

    public ObjectId RegAppTableId { get; private set; }

    public ObjectId NamedObjectsDictionaryId { get; private set; }

    public ObjectId LayoutDictionaryId => NamedEntry("ACAD_LAYOUT");

    public ObjectId MLStyleDictionaryId => NamedEntry("ACAD_MLINESTYLE");

    public ObjectId TableStyleDictionaryId => NamedEntry("ACAD_TABLESTYLE");

    public ObjectId MLeaderStyleDictionaryId => NamedEntry("ACAD_MLEADERSTYLE");

    public ObjectId VisualStyleDictionaryId => NamedEntry("ACAD_VISUALSTYLE");

    internal ObjectId ModelSpaceId { get; private set; }

    internal ObjectId ActiveViewportId { get; private set; }

    /// <summary>True while the Model tab is current.</summary>
    public bool TileMode => (_header.CurrentLayout.Resolve() as Layout)?.ModelType ?? true;

    /// <summary>The space new entities go to: model space, or the current layout's paper space (unless inside a viewport).</summary>
    public ObjectId CurrentSpaceId =>
        TileMode || _header.Cvport != 1 ? ModelSpaceId : ((Layout)_header.CurrentLayout.Resolve()!).BlockTableRecordId;

    /// <summary>The current layer.</summary>
    public ObjectId Clayer
    {
        get => _header.Clayer;
        set
        {
            if (value.Resolve() is not LayerTableRecord layer || layer.IsErased)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not a layer.");
            }

            if (layer.IsFrozen)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "A frozen layer cannot be current.");
            }

            SetHeader("CLAYER", h => h.Clayer = value);
        }
    }

    /// <summary>
    /// In AutoCAD such header properties as Celtype, Textstyle, Ltscale and Textsize can also be
    /// assigned; here they are read-only and change only through TrySetVariable.
    /// </summary>
    public ObjectId Celtype => _header.Celtype;

    public ObjectId Textstyle => _header.Textstyle;

    public ObjectId Dimstyle => _header.Dimstyle;

    public UnitsValue Insunits => _header.Insunits;

    public int Lunits => _header.Lunits;

    public int Luprec => _header.Luprec;

    public double Ltscale => _header.Ltscale;

    public double Dimscale => _header.Dimscale;

    public double Textsize => _header.Textsize;

    public event ObjectEventHandler? ObjectAppended;

    public event ObjectEventHandler? ObjectModified;

    public event ObjectErasedEventHandler? ObjectErased;

    /// <summary>A header variable of this database changed (its system-variable name).</summary>
    internal event Action<string>? HeaderChanged;

    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
        return !id.IsNull;
    }

    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
        TryGetObjectId(objHandle, out var id) ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No object with handle {objHandle}.");

    /// <summary>Loads a linetype by name from the stand-in's built-in list of the standard ones (the file name is not read).</summary>
    public void LoadLineTypeFile(string ltName, string filename)
    {
        if (!filename.EndsWith(".lin", StringComparison.OrdinalIgnoreCase))
        {
            throw new Runtime.Exception(ErrorStatus.FileNotFound, $"Not a linetype file: {filename}.");
        }

        var known = KnownLinetypes.FirstOrDefault(l => string.Equals(l.Name, ltName, StringComparison.OrdinalIgnoreCase));
        if (known.Name is null)
        {
            throw new Runtime.Exception(ErrorStatus.UndefinedLineType, $"Linetype '{ltName}' not found in {filename}.");
        }

        var table = (LinetypeTable)LinetypeTableId.Resolve()!;
        if (table.Find(known.Name) is { IsErased: false })
        {
            throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"'{known.Name}' is already loaded.");
        }

        var record = new LinetypeTableRecord { Comments = known.Comments };
        record.SetNameInternally(known.Name);
        table.AddInternal(record);
    }

    /// <summary>The stand-in reads no DWG files.</summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        if (!System.IO.File.Exists(fileName))
        {
            throw new Runtime.Exception(ErrorStatus.FileNotFound, $"File not found: {fileName}.");
        }

        throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "The AutoCAD stand-in cannot read DWG files.");
    }

    public void CloseInput(bool closeFile)
    {
    }

    /// <summary>
    /// AutoCAD frees the native drawing on Dispose; here nothing is released, and the objects stay
    /// in the handle map for as long as the instance lives.
    /// </summary>
    public void Dispose()
    {
    }

    // --- objects ---------------------------------------------------------

    internal DBObject? Lookup(long handle) => _objects.TryGetValue(handle, out var obj) ? obj : null;

    internal IEnumerable<DBObject> AllObjects() => _objects.Values;

    /// <summary>Makes the object resident under the owner; it joins the innermost transaction as new.</summary>
    internal ObjectId Register(DBObject obj, ObjectId owner)
    {
        obj._database = this;
        obj._detached = false;
        obj._handle = _nextHandle++;
        obj.SetOwner(owner);
        _objects[obj._handle] = obj;
        TransactionManager.Top?.Appended(obj);
        ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        return obj.ObjectId;
    }

    /// <summary>Takes the object out of the database (a rolled-back or undone append).</summary>
    internal void Detach(DBObject obj)
    {
        if (ReferenceEquals(obj._database, this))
        {
            _objects.Remove(obj._handle);
        }

        obj._detached = true;
        obj._writer = null;
    }

    /// <summary>Before a change: the open check (unless internal) and the prior state into the innermost transaction.</summary>
    internal static void BeforeChange(DBObject obj, bool enforce)
    {
        if (!obj.IsResident)
        {
            return;
        }

        if (enforce && obj._writer is null)
        {
            throw new Runtime.Exception(ErrorStatus.NotOpenForWrite);
        }

        obj._database!.TransactionManager.Top?.Record(obj);
    }

    internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

    internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));

    internal ObjectId NamedEntry(string key) =>
        NamedObjectsDictionaryId.Resolve() is DBDictionary nod && nod.Contains(key) ? nod.GetAt(key) : ObjectId.Null;

    internal ObjectId LinetypeNamed(string name) =>
        (LinetypeTableId.Resolve() as LinetypeTable)?.Find(name)?.ObjectId ?? ObjectId.Null;

    // --- undo history -----------------------------------------------------

    internal void Journal(List<(object Target, object?[] State)> before, List<DBObject> appended)
    {
        Tdupdate = DateTime.Now;
        _undo.Add(new UndoEntry(false, before, appended));
    }

    /// <summary>UNDO Mark.</summary>
    internal void PlaceUndoMark() => _undo.Add(new UndoEntry(true, new(), new()));

    /// <summary>UNDO Back: rewinds to the last mark (which goes too) or to the start; returns the steps undone.</summary>
    internal int UndoBack()
    {
        if (TransactionManager.Top is not null)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidContext, "UNDO cannot run inside a transaction.");
        }

        var steps = 0;
        while (_undo.Count > 0)
        {
            var entry = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            if (entry.IsMark)
            {
                break;
            }

            steps++;
            for (int i = entry.Before.Count - 1; i >= 0; i--)
            {
                var (target, state) = entry.Before[i];
                var wasErased = (target as DBObject)?.IsErased;
                StateCopier.Restore(target, state);
                if (target is DBObject obj && obj.IsResident)
                {
                    if (wasErased != obj.IsErased)
                    {
                        RaiseErased(obj, obj.IsErased);
                    }
                    else
                    {
                        RaiseModified(obj);
                    }
                }
                else if (target is HeaderVars)
                {
                    HeaderChanged?.Invoke("CLAYER");
                }
            }

            for (int i = entry.Appended.Count - 1; i >= 0; i--)
            {
                var obj = entry.Appended[i];
                if (obj.IsResident)
                {
                    RaiseErased(obj, true);
                    Detach(obj);
                }
            }
        }

        return steps;
    }

    // --- header and system variables --------------------------------------

    private void SetHeader(string variable, Action<HeaderVars> change)
    {
        TransactionManager.Top?.Record(_header);
        change(_header);
        HeaderChanged?.Invoke(variable);
    }

    /// <summary>The drawing's value of a system variable, or false when it is not one of the drawing's.</summary>
    internal bool TryGetVariable(string name, out object? value)
    {
        value = name.ToUpperInvariant() switch
        {
            "CLAYER" => (_header.Clayer.Resolve() as LayerTableRecord)?.Name,
            "CTAB" => (_header.CurrentLayout.Resolve() as Layout)?.LayoutName,
            "TILEMODE" => (short)(TileMode ? 1 : 0),
            "CVPORT" => (short)(TileMode ? 2 : _header.Cvport),
            "INSUNITS" => (short)_header.Insunits,
            "LUNITS" => (short)_header.Lunits,
            "LUPREC" => (short)_header.Luprec,
            "LTSCALE" => _header.Ltscale,
            "DIMSCALE" => _header.Dimscale,
            "TEXTSIZE" => _header.Textsize,
            "TEXTSTYLE" => (_header.Textstyle.Resolve() as TextStyleTableRecord)?.Name,
            "DIMSTYLE" => (_header.Dimstyle.Resolve() as DimStyleTableRecord)?.Name,
            "CANNOSCALE" => _cannoscale?.Name,
            _ => null,
        };
        return value is not null;
    }

    /// <summary>Sets a system variable kept in the drawing; false when it is not one of the drawing's.</summary>
    internal bool TrySetVariable(string name, object value)
    {
        var upper = name.ToUpperInvariant();
        switch (upper)
        {
            case "CLAYER":
                Clayer = (LayerTableId.Resolve() as LayerTable)?.Find(Convert.ToString(value)!) is { IsErased: false } layer
                    ? layer.ObjectId
                    : throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No layer '{value}'.");
                return true;
            case "CTAB":
                var layout = Layouts().FirstOrDefault(l => string.Equals(l.LayoutName, Convert.ToString(value), StringComparison.OrdinalIgnoreCase))
                    ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No layout '{value}'.");
                SetHeader("CTAB", h =>
                {
                    h.CurrentLayout = layout.ObjectId;
                    h.Cvport = layout.ModelType ? 2 : 1;
                });
                return true;
            case "TILEMODE":
                var model = Convert.ToInt32(value) != 0;
                if (model != TileMode)
                {
                    var target = Layouts().Where(l => l.ModelType == model).OrderBy(l => l.TabOrder).First();
                    SetHeader("TILEMODE", h =>
                    {
                        h.CurrentLayout = target.ObjectId;
                        h.Cvport = model ? 2 : 1;
                    });
                }

                return true;
            case "CVPORT":
                if (TileMode)
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, "CVPORT changes only on a paper layout.");
                }

                SetHeader("CVPORT", h => h.Cvport = Math.Max(1, Convert.ToInt32(value)));
                return true;
            case "INSUNITS":
                var units = (UnitsValue)Convert.ToInt32(value);
                if (!Enum.IsDefined(units))
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, $"INSUNITS {value} is not supported by the stand-in.");
                }

                SetHeader(upper, h => h.Insunits = units);
                return true;
            case "LUNITS":
                SetHeader(upper, h => h.Lunits = Convert.ToInt32(value));
                return true;
            case "LUPREC":
                SetHeader(upper, h => h.Luprec = Convert.ToInt32(value));
                return true;
            case "LTSCALE":
                SetHeader(upper, h => h.Ltscale = Positive(value));
                return true;
            case "DIMSCALE":
                SetHeader(upper, h => h.Dimscale = Positive(value));
                return true;
            case "TEXTSIZE":
                SetHeader(upper, h => h.Textsize = Positive(value));
                return true;
            case "TEXTSTYLE":
                var style = (TextStyleTableId.Resolve() as TextStyleTable)?.Find(Convert.ToString(value)!) is { IsErased: false } ts
                    ? ts.ObjectId
                    : throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No text style '{value}'.");
                SetHeader(upper, h => h.Textstyle = style);
                return true;
            case "DIMSTYLE":
                var dimStyle = (DimStyleTableId.Resolve() as DimStyleTable)?.Find(Convert.ToString(value)!) is { IsErased: false } ds
                    ? ds.ObjectId
                    : throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No dimension style '{value}'.");
                SetHeader(upper, h => h.Dimstyle = dimStyle);
                return true;
            default:
                return false;
        }

        static double Positive(object value)
        {
            var number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            return number > 0 ? number : throw new Runtime.Exception(ErrorStatus.InvalidInput, "The value must be positive.");
        }
    }

    internal IEnumerable<Layout> Layouts() =>
        LayoutDictionaryId.Resolve() is DBDictionary layouts
            ? layouts.Select(e => e.Value.Resolve()).OfType<Layout>()
            : Enumerable.Empty<Layout>();

    // --- a new drawing ----------------------------------------------------

    private void BuildDefault()
    {
        var nod = new DBDictionary();
        NamedObjectsDictionaryId = Register(nod, ObjectId.Null);

        BlockTableId = Register(new BlockTable(), ObjectId.Null);
        LayerTableId = Register(new LayerTable(), ObjectId.Null);
        LinetypeTableId = Register(new LinetypeTable(), ObjectId.Null);
        TextStyleTableId = Register(new TextStyleTable(), ObjectId.Null);
        DimStyleTableId = Register(new DimStyleTable(), ObjectId.Null);
        RegAppTableId = Register(new RegAppTable(), ObjectId.Null);

        var linetypes = (LinetypeTable)LinetypeTableId.Resolve()!;
        foreach (var (name, comments) in new[] { ("ByBlock", string.Empty), ("ByLayer", string.Empty), ("Continuous", "Solid line") })
        {
            var record = new LinetypeTableRecord { Comments = comments };
            record.SetNameInternally(name);
            linetypes.AddInternal(record);
        }

        var layer0 = new LayerTableRecord { LinetypeObjectId = LinetypeNamed("Continuous") };
        layer0.SetNameInternally("0");
        var layer0Id = ((LayerTable)LayerTableId.Resolve()!).AddInternal(layer0);

        var standard = new TextStyleTableRecord { FileName = "txt", Font = new FontDescriptor(string.Empty) };
        standard.SetNameInternally("Standard");
        var standardId = ((TextStyleTable)TextStyleTableId.Resolve()!).AddInternal(standard);

        var dimStyle = new DimStyleTableRecord { Dimtxsty = standardId };
        dimStyle.SetNameInternally("Standard");
        var dimStyleId = ((DimStyleTable)DimStyleTableId.Resolve()!).AddInternal(dimStyle);

        var acad = new RegAppTableRecord();
        acad.SetNameInternally("ACAD");
        ((RegAppTable)RegAppTableId.Resolve()!).AddInternal(acad);

        foreach (var key in new[] { "ACAD_GROUP", "ACAD_LAYOUT", "ACAD_MLINESTYLE", "ACAD_MLEADERSTYLE", "ACAD_TABLESTYLE", "ACAD_VISUALSTYLE" })
        {
            nod.SetAtInternal(key, new DBDictionary());
        }

        var styles = (DBDictionary)VisualStyleDictionaryId.Resolve()!;
        foreach (var name in new[] { "2dWireframe", "Conceptual", "Hidden", "Realistic", "Shaded", "Shaded with edges", "Wireframe" })
        {
            styles.SetAtInternal(name, new DBVisualStyle(name));
        }

        var blocks = (BlockTable)BlockTableId.Resolve()!;
        var layouts = (DBDictionary)LayoutDictionaryId.Resolve()!;
        ObjectId modelLayout = ObjectId.Null;
        foreach (var (blockName, layoutName, model, order) in new[] { ("*Model_Space", "Model", true, 0), ("*Paper_Space", "Layout1", false, 1) })
        {
            var block = new BlockTableRecord();
            block.SetNameInternally(blockName);
            var blockId = blocks.AddInternal(block);
            var layout = new Layout(layoutName, model, order, model ? Point2d.Origin : new Point2d(297, 210));
            var layoutId = layouts.SetAtInternal(layoutName, layout);
            layout.SetBlock(blockId);
            block.SetLayout(layoutId);
            if (model)
            {
                ModelSpaceId = blockId;
                modelLayout = layoutId;
            }
        }

        var viewport = new ViewportTableRecord();
        viewport.SetNameInternally("*Active");
        ActiveViewportId = Register(viewport, ObjectId.Null);
        viewport.SetView(viewport.View with { VisualStyleId = styles.GetAt("2dWireframe") });

        _header.Clayer = layer0Id;
        _header.Celtype = LinetypeNamed("ByLayer");
        _header.Textstyle = standardId;
        _header.Dimstyle = dimStyleId;
        _header.CurrentLayout = modelLayout;

        _cannoscale = new AnnotationScale("1:1");
        _contexts = new ObjectContextManager(new Dictionary<string, ObjectContextCollection>
        {
            ["ACDB_ANNOTATIONSCALES"] = new(new List<ObjectContext> { _cannoscale }),
        });
    }
}
