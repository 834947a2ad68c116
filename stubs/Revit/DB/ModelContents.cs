// Stand-in of the Revit API for building and testing without Revit.
// The rest of what a project holds and the add-in reads: project information, phases, design options,
// materials and patterns, line styles and lines, filled regions, imports, images, links and groups.
// Where the add-in only reads an element, a "stand-in only" constructor lets a test put it in the model.
using System.Collections.Immutable;

namespace Autodesk.Revit.DB;

public class ProjectInfo : Element
{
    private string _number = string.Empty;
    private string _clientName = string.Empty;
    private string _address = string.Empty;
    private string _status = string.Empty;

    internal ProjectInfo(Document document) : base(document, BuiltInCategory.OST_ProjectInformation, document.Title)
    {
        document.Seed(this);
    }

    public string Number
    {
        get => _number;
        set { Changing(); _number = value; }
    }

    public string ClientName
    {
        get => _clientName;
        set { Changing(); _clientName = value; }
    }

    public string Address
    {
        get => _address;
        set { Changing(); _address = value; }
    }

    public string Status
    {
        get => _status;
        set { Changing(); _status = value; }
    }

    internal override string? DeletionRefusal => "the project information cannot be deleted.";
}

public class Phase : Element
{
    /// <summary>Stand-in only: a phase of the project (phases list in creation order).</summary>
    public Phase(Document document, string name) : base(document, BuiltInCategory.INVALID, name)
    {
        document.Seed(this);
    }
}

public class PhaseArray : IEnumerable<Phase>
{
    private readonly List<Phase> _phases;

    internal PhaseArray(IEnumerable<Phase> phases) => _phases = phases.ToList();

    public IEnumerator<Phase> GetEnumerator() => _phases.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class DesignOption : Element
{
    /// <summary>Stand-in only: an option of a design option set.</summary>
    public DesignOption(Document document, string name, bool isPrimary) : base(document, BuiltInCategory.INVALID, name)
    {
        IsPrimary = isPrimary;
        document.Seed(this);
    }

    public bool IsPrimary { get; }
}

public class Color
{
    /// <summary>Stand-in only: a valid RGB colour.</summary>
    public Color(byte red, byte green, byte blue)
    {
        Red = red;
        Green = green;
        Blue = blue;
    }

    public byte Red { get; }

    public byte Green { get; }

    public byte Blue { get; }

    public bool IsValid => true;
}

public class Material : Element
{
    /// <summary>Stand-in only: a material. Elements use it through their (or their type's) MATERIAL_ID_PARAM.</summary>
    public Material(Document document, string name, string materialClass = "", Color? color = null, int transparency = 0,
        AppearanceAssetElement? appearance = null)
        : base(document, BuiltInCategory.OST_Materials, name)
    {
        MaterialClass = materialClass;
        Color = color;
        Transparency = transparency;
        AppearanceAssetId = appearance?.Id ?? ElementId.InvalidElementId;
        document.Seed(this);
    }

    public string MaterialClass { get; }

    public Color? Color { get; }

    /// <summary>0 (opaque) to 100.</summary>
    public int Transparency { get; }

    public ElementId AppearanceAssetId { get; }

    internal override IEnumerable<ElementId> Uses() =>
        AppearanceAssetId == ElementId.InvalidElementId ? base.Uses() : base.Uses().Append(AppearanceAssetId);
}

public class AppearanceAssetElement : Element
{
    /// <summary>Stand-in only: the rendering appearance a material can point at.</summary>
    public AppearanceAssetElement(Document document, string name) : base(document, BuiltInCategory.INVALID, name)
    {
        document.Seed(this);
    }
}

public class LinePatternElement : Element
{
    /// <summary>Stand-in only: a line pattern (used by a line style that names it).</summary>
    public LinePatternElement(Document document, string name) : base(document, BuiltInCategory.INVALID, name)
    {
        document.Seed(this);
    }
}

public class FillPatternElement : Element
{
    /// <summary>Stand-in only: a fill pattern (used by a filled region type that names it).</summary>
    public FillPatternElement(Document document, string name) : base(document, BuiltInCategory.INVALID, name)
    {
        document.Seed(this);
    }
}

/// <summary>A line style.</summary>
public class GraphicsStyle : Element
{
    private readonly ElementId _patternId;

    /// <summary>Stand-in only: a line style, optionally drawn with a line pattern.</summary>
    public GraphicsStyle(Document document, string name, LinePatternElement? pattern = null) : base(document, BuiltInCategory.INVALID, name)
    {
        _patternId = pattern?.Id ?? ElementId.InvalidElementId;
        document.Seed(this);
    }

    internal override IEnumerable<ElementId> Uses() =>
        _patternId == ElementId.InvalidElementId ? base.Uses() : base.Uses().Append(_patternId);
}

/// <summary>A line: a model line, or a detail line drawn in one view.</summary>
public class CurveElement : Element
{
    private Curve _curve;
    private readonly ElementId _styleId;

    /// <summary>Stand-in only: a model line, or a detail line when <paramref name="view"/> is given.</summary>
    public CurveElement(Document document, Curve curve, GraphicsStyle? lineStyle = null, View? view = null)
        : this(document, curve, lineStyle)
    {
        if (view is not null) InitOwnerView(view.Id);
        document.Seed(this);
    }

    private protected CurveElement(Document document, Curve curve, GraphicsStyle? lineStyle)
        : base(document, BuiltInCategory.OST_Lines)
    {
        _curve = curve;
        _styleId = lineStyle?.Id ?? ElementId.InvalidElementId;
    }

    public virtual Curve GeometryCurve => _curve;

    public Element? LineStyle => Document.GetElement(_styleId);

    public CurveElementType CurveElementType => ViewSpecific ? CurveElementType.DetailCurve : CurveElementType.ModelCurve;

    public override Location Location => new LocationCurve(GeometryCurve);

    internal override IEnumerable<ElementId> Uses() =>
        _styleId == ElementId.InvalidElementId ? base.Uses() : base.Uses().Append(_styleId);

    internal override BoundingBoxXYZ? Bounds() => BoundingBoxXYZ.Around(GeometryCurve.Tessellate());

    internal override bool CanTransform => true;

    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        _curve = _curve.Transformed(transform);
    }
}

/// <summary>A sketch line of a footprint roof: its curve is the roof's edge, and it goes with the roof.</summary>
public class ModelCurve : CurveElement
{
    private readonly ElementId _roofId;
    private readonly int _index;

    internal ModelCurve(FootPrintRoof roof, int index) : base(roof.Document, roof.EdgeCurve(index), null)
    {
        _roofId = roof.Id;
        _index = index;
    }

    public override Curve GeometryCurve => ((FootPrintRoof)Document.GetElement(_roofId)!).EdgeCurve(_index);

    internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Append(_roofId);

    internal override bool CanTransform => false;
}

public class FilledRegionType : ElementType
{
    private readonly ElementId _patternId;

    /// <summary>Stand-in only: a filled region type, optionally filled with a pattern.</summary>
    public FilledRegionType(Document document, string name, FillPatternElement? pattern = null)
        : base(document, BuiltInCategory.OST_FilledRegion, "Filled region", name)
    {
        _patternId = pattern?.Id ?? ElementId.InvalidElementId;
        document.Seed(this);
    }

    internal override bool IsSystemType => false;

    internal override IEnumerable<ElementId> Uses() =>
        _patternId == ElementId.InvalidElementId ? base.Uses() : base.Uses().Append(_patternId);
}

public class FilledRegion : Element
{
    private readonly IReadOnlyList<IReadOnlyList<Curve>> _loops;

    /// <summary>Stand-in only: a filled region drawn in <paramref name="view"/> (closed horizontal loops).</summary>
    public FilledRegion(Document document, FilledRegionType type, View view, IList<CurveLoop> boundaries)
        : base(document, BuiltInCategory.OST_FilledRegion)
    {
        _loops = Profiles.Check(boundaries);
        InitType(type.Id);
        InitOwnerView(view.Id);
        document.Seed(this);
    }

    public override string Name
    {
        get => Document.GetElement(GetTypeId())!.Name;
        set => throw new Exceptions.InvalidOperationException("A filled region is named by its type.");
    }

    public IList<CurveLoop> GetBoundaries() => _loops.Select(CurveLoop.Of).ToList();
}

/// <summary>A CAD file imported into, or linked to, the project.</summary>
public class ImportInstance : Element
{
    /// <summary>Stand-in only: a CAD import (or link), model-wide or placed in one view.</summary>
    public ImportInstance(Document document, string fileName, bool isLinked, View? view = null)
        : base(document, BuiltInCategory.INVALID, fileName)
    {
        IsLinked = isLinked;
        if (view is not null) InitOwnerView(view.Id);
        document.Seed(this);
    }

    public bool IsLinked { get; }
}

/// <summary>A raster image placed in a view.</summary>
public class ImageInstance : Element
{
    /// <summary>Stand-in only: an image placed in <paramref name="view"/>.</summary>
    public ImageInstance(Document document, string name, View view) : base(document, BuiltInCategory.OST_RasterImages, name)
    {
        InitOwnerView(view.Id);
        document.Seed(this);
    }

    private ImageInstance(Document document, ImageType type, View view, XYZ location)
        : base(document, BuiltInCategory.OST_RasterImages, type.Name)
    {
        InitOwnerView(view.Id);
        TypeIdOf = type.Id;
        PlacedAt = location;
    }

    internal ElementId TypeIdOf { get; }

    /// <summary>Lower-left corner on the view (the stand-in places by the bottom-left box corner).</summary>
    public XYZ PlacedAt { get; }

    /// <summary>Width on the view, in feet.</summary>
    public double Width { get; set; } = 1;

    public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions options)
    {
        var type = document.GetElement(imageTypeId) as ImageType
            ?? throw new Exceptions.ArgumentException($"{imageTypeId} is not an image type.");
        var image = new ImageInstance(document, type, view, options.Location);
        document.Add(image);
        return image;
    }
}

public enum ImageTypeSource { Import, Link }

public enum BoxPlacement { BottomLeft, Center }

public class ImageTypeOptions
{
    public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
    {
        Path = path;
        SourceType = sourceType;
    }

    public string Path { get; }

    public ImageTypeSource SourceType { get; }
}

public class ImagePlacementOptions
{
    public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint)
    {
        Location = location;
        PlacementPoint = placementPoint;
    }

    public XYZ Location { get; }

    public BoxPlacement PlacementPoint { get; }
}

/// <summary>An image file loaded into the project.</summary>
public class ImageType : ElementType
{
    private ImageType(Document document, string path)
        : base(document, BuiltInCategory.OST_RasterImages, "Imagem", System.IO.Path.GetFileName(path)) => Path = path;

    public string Path { get; }

    public static ImageType Create(Document document, ImageTypeOptions options)
    {
        if (!System.IO.File.Exists(options.Path))
            throw new Exceptions.ArgumentException($"The file {options.Path} does not exist.");
        var type = new ImageType(document, options.Path);
        document.Add(type);
        return type;
    }
}

/// <summary>An instance of a linked project.</summary>
public class RevitLinkInstance : Element
{
    private readonly Document? _linked;
    private readonly XYZ _offset;

    /// <summary>Stand-in only: a link to <paramref name="linkedDocument"/> (null: the link is not loaded),
    /// placed at <paramref name="offset"/> from the host's origin.</summary>
    public RevitLinkInstance(Document document, string name, Document? linkedDocument, XYZ? offset = null)
        : base(document, BuiltInCategory.OST_RvtLinks, name)
    {
        if (ReferenceEquals(linkedDocument, document))
            throw new Exceptions.ArgumentException("A document cannot link itself.");
        _linked = linkedDocument;
        _offset = offset ?? XYZ.Zero;
        if (linkedDocument is not null) linkedDocument.IsLinked = true;
        document.Seed(this);
    }

    public Document? GetLinkDocument() => _linked;

    public Transform GetTotalTransform() => Transform.Translation(_offset);
}

public class Group : Element
{
    private readonly ImmutableArray<ElementId> _members;

    /// <summary>Stand-in only: a model group of existing elements.</summary>
    public Group(Document document, string name, ICollection<ElementId> members) : base(document, BuiltInCategory.OST_IOSModelGroups, name)
    {
        if (members.Any(id => document.GetElement(id) is null))
            throw new Exceptions.ArgumentException("Every member must be an element of the document.");
        _members = members.ToImmutableArray();
        document.Seed(this);
    }

    public ICollection<ElementId> GetMemberIds() => _members.Where(id => Document.GetElement(id) is not null).ToList();
}
