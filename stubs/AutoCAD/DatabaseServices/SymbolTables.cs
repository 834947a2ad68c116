// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Symbol tables (blocks, layers, linetypes, text and dimension styles, registered applications) and
// their records. A table finds records by name without regard to case; erased records stay findable
// (so they can be unerased) but are skipped when the table is enumerated.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    private List<ObjectId> _records = new();

    public bool Has(string name) => Find(name) is not null;

    public ObjectId this[string name] =>
        Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No record named '{name}'.");

    public ObjectId Add(SymbolTableRecord record)
    {
        if (!Accepts(record))
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, $"{GetType().Name} cannot hold a {record.GetType().Name}.");
        }

        if (record.IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        }

        SymbolUtilityServices.ValidateSymbolName(record.Name, true);
        Modifying();
        if (Find(record.Name) is { IsErased: false })
        {
            throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"'{record.Name}' already exists.");
        }

        return AddInternal(record);
    }

    internal ObjectId AddInternal(SymbolTableRecord record)
    {
        ModifyingInternally();
        if (record is LayerTableRecord layer)
        {
            layer.DefaultLinetype(Db!.LinetypeNamed("Continuous"));
        }

        var id = Db!.Register(record, ObjectId);
        _records.Add(id);
        return id;
    }

    /// <summary>The record of that name, preferring a live one over an erased one.</summary>
    internal SymbolTableRecord? Find(string name)
    {
        SymbolTableRecord? erased = null;
        foreach (var id in _records)
        {
            if (id.Resolve() is SymbolTableRecord record && string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                if (!record.IsErased)
                {
                    return record;
                }

                erased ??= record;
            }
        }

        return erased;
    }

    internal IEnumerable<SymbolTableRecord> Records() =>
        _records.Select(id => id.Resolve()).OfType<SymbolTableRecord>().Where(r => !r.IsErased);

    private protected abstract bool Accepts(SymbolTableRecord record);

    public IEnumerator<ObjectId> GetEnumerator() => Records().Select(r => r.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class SymbolTableRecord : DBObject
{
    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set
        {
            if (IsResident)
            {
                SymbolUtilityServices.ValidateSymbolName(value, true);
                if (OwnerId.Resolve() is SymbolTable table && table.Find(value) is { IsErased: false } other && other != this)
                {
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"'{value}' already exists.");
                }
            }

            Modifying();
            _name = value;
        }
    }

    /// <summary>Records that come from an external reference carry "xref|name" names.</summary>
    public bool IsDependent => _name.Contains('|');

    internal void SetNameInternally(string name) => _name = name;
}

public sealed class BlockTable : SymbolTable
{
    private protected override bool Accepts(SymbolTableRecord record) => record is BlockTableRecord;

    internal override string DxfName => "BLOCK_TABLE";
}

public sealed class LayerTable : SymbolTable
{
    private protected override bool Accepts(SymbolTableRecord record) => record is LayerTableRecord;

    internal override string DxfName => "LAYER_TABLE";
}

public sealed class LinetypeTable : SymbolTable
{
    private protected override bool Accepts(SymbolTableRecord record) => record is LinetypeTableRecord;

    internal override string DxfName => "LTYPE_TABLE";
}

public sealed class TextStyleTable : SymbolTable
{
    private protected override bool Accepts(SymbolTableRecord record) => record is TextStyleTableRecord;

    internal override string DxfName => "STYLE_TABLE";
}

public sealed class DimStyleTable : SymbolTable
{
    private protected override bool Accepts(SymbolTableRecord record) => record is DimStyleTableRecord;

    internal override string DxfName => "DIMSTYLE_TABLE";
}

public sealed class RegAppTable : SymbolTable
{
    private protected override bool Accepts(SymbolTableRecord record) => record is RegAppTableRecord;

    internal override string DxfName => "APPID_TABLE";
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    private Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
    private ObjectId _linetype;
    private LineWeight _lineWeight = LineWeight.ByLineWeightDefault;
    private bool _off;
    private bool _frozen;
    private bool _locked;
    private bool _plottable = true;
    private string _description = string.Empty;

    public Color Color
    {
        get => _color;
        set
        {
            Modifying();
            _color = value;
        }
    }

    /// <summary>The layer's linetype; a new layer takes Continuous when it joins a database.</summary>
    public ObjectId LinetypeObjectId
    {
        get => _linetype;
        set
        {
            Modifying();
            _linetype = value;
        }
    }

    public LineWeight LineWeight
    {
        get => _lineWeight;
        set
        {
            Modifying();
            _lineWeight = value;
        }
    }

    public bool IsOff
    {
        get => _off;
        set
        {
            Modifying();
            _off = value;
        }
    }

    public bool IsFrozen
    {
        get => _frozen;
        set
        {
            if (value && IsResident && Db!.Clayer == ObjectId)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "The current layer cannot be frozen.");
            }

            Modifying();
            _frozen = value;
        }
    }

    public bool IsLocked
    {
        get => _locked;
        set
        {
            Modifying();
            _locked = value;
        }
    }

    public bool IsPlottable
    {
        get => _plottable;
        set
        {
            Modifying();
            _plottable = value;
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            Modifying();
            _description = value ?? string.Empty;
        }
    }

    internal void DefaultLinetype(ObjectId continuous)
    {
        if (_linetype.IsNull)
        {
            _linetype = continuous;
        }
    }

    internal override string DxfName => "LAYER";
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
    private string _comments = string.Empty;

    public string Comments
    {
        get => _comments;
        set
        {
            Modifying();
            _comments = value ?? string.Empty;
        }
    }

    internal override string DxfName => "LTYPE";
}

/// <summary>Font of a text style.</summary>
public readonly struct FontDescriptor
{
    internal FontDescriptor(string typeFace) => TypeFace = typeFace;

    public string TypeFace { get; }
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    private FontDescriptor _font = new(string.Empty);
    private string _fileName = string.Empty;
    private double _textSize;
    private double _xScale = 1;
    private double _obliquingAngle;
    private bool _isShapeFile;

    public FontDescriptor Font
    {
        get => _font;
        set
        {
            Modifying();
            _font = value;
        }
    }

    public string FileName
    {
        get => _fileName;
        set
        {
            Modifying();
            _fileName = value ?? string.Empty;
        }
    }

    /// <summary>Fixed height of the style; 0 when texts choose their own height.</summary>
    public double TextSize
    {
        get => _textSize;
        set
        {
            Modifying();
            _textSize = value;
        }
    }

    public double XScale
    {
        get => _xScale;
        set
        {
            Modifying();
            _xScale = value;
        }
    }

    public double ObliquingAngle
    {
        get => _obliquingAngle;
        set
        {
            Modifying();
            _obliquingAngle = value;
        }
    }

    public bool IsShapeFile
    {
        get => _isShapeFile;
        set
        {
            Modifying();
            _isShapeFile = value;
        }
    }

    internal override string DxfName => "STYLE";
}

public sealed class DimStyleTableRecord : SymbolTableRecord
{
    private double _dimtxt = 2.5;
    private double _dimasz = 2.5;
    private double _dimscale = 1;
    private int _dimdec = 2;
    private ObjectId _dimtxsty;

    /// <summary>Text height.</summary>
    public double Dimtxt
    {
        get => _dimtxt;
        set
        {
            Modifying();
            _dimtxt = value;
        }
    }

    /// <summary>Arrow size.</summary>
    public double Dimasz
    {
        get => _dimasz;
        set
        {
            Modifying();
            _dimasz = value;
        }
    }

    /// <summary>Overall scale.</summary>
    public double Dimscale
    {
        get => _dimscale;
        set
        {
            Modifying();
            _dimscale = value;
        }
    }

    /// <summary>Decimal places of the measurement.</summary>
    public int Dimdec
    {
        get => _dimdec;
        set
        {
            Modifying();
            _dimdec = value;
        }
    }

    /// <summary>Text style.</summary>
    public ObjectId Dimtxsty
    {
        get => _dimtxsty;
        set
        {
            Modifying();
            _dimtxsty = value;
        }
    }

    internal override string DxfName => "DIMSTYLE";
}

public sealed class RegAppTableRecord : SymbolTableRecord
{
    internal override string DxfName => "APPID";
}

/// <summary>View settings shared by the active viewport record and a view record.</summary>
internal struct ViewState
{
    public Point2d CenterPoint;
    public double Width;
    public double Height;
    public Vector3d ViewDirection;
    public Point3d Target;
    public double ViewTwist;
    public bool PerspectiveEnabled;
    public ObjectId VisualStyleId;

    public static ViewState Default => new()
    {
        CenterPoint = new Point2d(0, 0),
        Width = 150,
        Height = 100,
        ViewDirection = Vector3d.ZAxis,
        Target = Point3d.Origin,
    };
}

/// <summary>The drawing's active viewport: what the editor shows.</summary>
public sealed class ViewportTableRecord : SymbolTableRecord
{
    /// <summary>
    /// AutoCAD's ViewportTableRecord exposes the view's center, height, width, direction, target
    /// and twist as public properties. This stub exposes only VisualStyleId publicly; the rest of
    /// the view is reachable only through the internal View and SetView.
    /// </summary>
    private ViewState _view = ViewState.Default;

    public ObjectId VisualStyleId
    {
        get => _view.VisualStyleId;
        set
        {
            Modifying();
            _view.VisualStyleId = value;
        }
    }

    internal ViewState View => _view;

    /// <summary>The editor changing the view (zoom, pan): no open check, raises ObjectModified.</summary>
    internal void SetView(ViewState view)
    {
        ModifyingInternally();
        _view = view;
        if (Db is { TransactionManager.Top: null } db)
        {
            db.RaiseModified(this);
        }
    }

    internal override string DxfName => "VPORT";
}

/// <summary>A view: the copy of the current view the editor hands out (and takes back).</summary>
public sealed class ViewTableRecord : SymbolTableRecord
{
    private ViewState _view;

    public ViewTableRecord()
        : this(ViewState.Default)
    {
    }

    internal ViewTableRecord(ViewState view) => _view = view;

    internal ViewState View => _view;

    public Point2d CenterPoint
    {
        get => _view.CenterPoint;
        set
        {
            Modifying();
            _view.CenterPoint = value;
        }
    }

    public double Width
    {
        get => _view.Width;
        set
        {
            Modifying();
            _view.Width = value;
        }
    }

    public double Height
    {
        get => _view.Height;
        set
        {
            Modifying();
            _view.Height = value;
        }
    }

    public Vector3d ViewDirection
    {
        get => _view.ViewDirection;
        set
        {
            Modifying();
            _view.ViewDirection = value;
        }
    }

    public Point3d Target
    {
        get => _view.Target;
        set
        {
            Modifying();
            _view.Target = value;
        }
    }

    public double ViewTwist
    {
        get => _view.ViewTwist;
        set
        {
            Modifying();
            _view.ViewTwist = value;
        }
    }

    public bool PerspectiveEnabled
    {
        get => _view.PerspectiveEnabled;
        set
        {
            Modifying();
            _view.PerspectiveEnabled = value;
        }
    }

    public ObjectId VisualStyleId
    {
        get => _view.VisualStyleId;
        set
        {
            Modifying();
            _view.VisualStyleId = value;
        }
    }

    internal override string DxfName => "VIEW";
}

public static class SymbolUtilityServices
{
    private const string Forbidden = "<>/\\\":;?*,=`";

    /// <summary>Throws when the name cannot be a symbol name (empty, too long or with a forbidden character).</summary>
    public static void ValidateSymbolName(string name, bool allowVerticalBar)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.Any(c => Forbidden.Contains(c) || char.IsControl(c))
            || (!allowVerticalBar && name.Contains('|')))
        {
            throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName, $"Invalid symbol name '{name}'.");
        }
    }

    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;

    public static ObjectId GetLinetypeByLayerId(Database db) => db.LinetypeNamed("ByLayer");

    public static ObjectId GetLinetypeByBlockId(Database db) => db.LinetypeNamed("ByBlock");

    public static ObjectId GetLinetypeContinuousId(Database db) => db.LinetypeNamed("Continuous");
}
