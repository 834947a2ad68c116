// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Blocks: a block table record owns entities (model space and the paper spaces are block table records
// tied to layouts); a block reference places one, with its own attribute references. Dynamic-block
// properties exist only as the stand-in's simple named values (see DefineDynamicProperty).
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Block definitions own lists of entity ids and references place them through a scale-rotate-move
/// transform, with nesting cut off after 16 levels when bounds and outlines are gathered. Unlike
/// AutoCAD, where dynamic blocks carry parameters and actions, a dynamic property here is only a
/// named default value stored on the definition. Each reference may override that value in its own
/// case-insensitive table, but only with a value of the same type.
/// </summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    private List<ObjectId> _entities = new();
    private ObjectId _layoutId;
    private DynamicDefinition[] _dynamic = Array.Empty<DynamicDefinition>();

    internal readonly record struct DynamicDefinition(string Name, object Value, bool ReadOnly);

    public bool IsLayout => !_layoutId.IsNull;

    /// <summary>Anonymous blocks have names starting with '*' (the layout blocks excepted).</summary>
    public bool IsAnonymous => Name.StartsWith('*') && !IsLayout;

    /// <summary>The stand-in has no external references.</summary>
    public bool IsFromExternalReference => false;

    public bool IsFromOverlayReference => false;

    public XrefStatus XrefStatus => XrefStatus.NotAnXref;

    public string PathName => string.Empty;

    public bool HasAttributeDefinitions => Entities().OfType<AttributeDefinition>().Any();

    public ObjectId LayoutId => _layoutId;

    public ObjectId AppendEntity(Entity entity)
    {
        if (entity.IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        }

        if (!IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.NotInDatabase, "Append the block to a database first.");
        }

        Modifying();
        return AppendInternal(entity);
    }

    /// <summary>Stand-in only: gives the block a dynamic property that its references show with this default value.</summary>
    public void DefineDynamicProperty(string name, object defaultValue, bool readOnly = false)
    {
        Modifying();
        _dynamic = _dynamic.Where(d => !string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
            .Append(new DynamicDefinition(name, defaultValue, readOnly)).ToArray();
    }

    internal IReadOnlyList<DynamicDefinition> Dynamic => _dynamic;

    internal ObjectId AppendInternal(Entity entity)
    {
        ModifyingInternally();
        entity.FillDefaults(Db!);
        var id = Db!.Register(entity, ObjectId);
        _entities.Add(id);
        return id;
    }

    internal void SetLayout(ObjectId layout) => _layoutId = layout;

    /// <summary>A fresh clone holds no entities and belongs to no layout.</summary>
    internal void ResetForClone()
    {
        _entities = new List<ObjectId>();
        _layoutId = ObjectId.Null;
    }

    internal IEnumerable<Entity> Entities() => _entities.Select(id => id.Resolve()).OfType<Entity>().Where(e => !e.IsErased);

    /// <summary>Erasing a block definition erases what it holds; unerasing brings it back.</summary>
    private protected override void OnErased(bool erasing)
    {
        foreach (var id in _entities)
        {
            if (id.Resolve() is { } entity && entity.IsErased != erasing)
            {
                entity.ModifyingInternally();
                entity.SetErasedInternally(erasing);
                Db!.RaiseErased(entity, erasing);
            }
        }
    }

    public IEnumerator<ObjectId> GetEnumerator() => Entities().Select(e => e.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override string DxfName => "BLOCK_RECORD";
}

public class BlockReference : Entity
{
    [ThreadStatic] private static int _boundsDepth;

    private Point3d _position;
    private double _rotation;
    private Scale3d _scale = new(1);
    private ObjectId _blockTableRecord;
    private List<ObjectId> _attributes = new();
    private Dictionary<string, object> _dynamicValues = new(StringComparer.OrdinalIgnoreCase);

    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        if (blockTableRecord.Resolve() is not DatabaseServices.BlockTableRecord)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not a block definition.");
        }

        _position = position;
        _blockTableRecord = blockTableRecord;
    }

    public Point3d Position
    {
        get => _position;
        set
        {
            Modifying();
            _position = value;
        }
    }

    public double Rotation
    {
        get => _rotation;
        set
        {
            Modifying();
            _rotation = value;
        }
    }

    public Scale3d ScaleFactors
    {
        get => _scale;
        set
        {
            Modifying();
            _scale = value;
        }
    }

    public ObjectId BlockTableRecord => _blockTableRecord;

    /// <summary>From block-definition coordinates to the world: scale, then rotate, then move to the position.</summary>
    public Matrix3d BlockTransform =>
        Matrix3d.Displacement(_position - Point3d.Origin) * Matrix3d.Rotation(_rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(_scale);

    public AttributeCollection AttributeCollection => new(this);

    public bool IsDynamicBlock => Definition?.Dynamic.Count > 0;

    /// <summary>The stand-in keeps no anonymous representations: the dynamic block is the block itself.</summary>
    public ObjectId DynamicBlockTableRecord => _blockTableRecord;

    public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection =>
        new((Definition?.Dynamic ?? Array.Empty<DatabaseServices.BlockTableRecord.DynamicDefinition>())
            .Select(d => new DynamicBlockReferenceProperty(this, d.Name, d.ReadOnly)).ToList());

    internal DatabaseServices.BlockTableRecord? Definition => _blockTableRecord.Resolve() as DatabaseServices.BlockTableRecord;

    internal List<ObjectId> AttributeIds => _attributes;

    internal object? DynamicValue(string name) =>
        _dynamicValues.TryGetValue(name, out var value) ? value
        : Definition?.Dynamic.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    internal void SetDynamicValue(string name, object? value)
    {
        var current = DynamicValue(name);
        if (value is null || (current is not null && current.GetType() != value.GetType()))
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, $"'{name}' takes a {current?.GetType().Name} value.");
        }

        Modifying();
        _dynamicValues[name] = value;
    }

    internal ObjectId AppendAttribute(AttributeReference attribute)
    {
        if (attribute.IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        }

        if (!IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.NotInDatabase, "Append the block reference to a database first.");
        }

        Modifying();
        attribute.FillDefaults(Db!);
        var id = Db!.Register(attribute, ObjectId);
        _attributes.Add(id);
        return id;
    }

    internal override string DxfName => "INSERT";

    private protected override Extents3d? ComputeBounds()
    {
        if (_boundsDepth > 16)
        {
            return null;
        }

        _boundsDepth++;
        try
        {
            var transform = BlockTransform;
            var points = new List<Point3d>();
            foreach (var entity in Definition?.Entities() ?? Enumerable.Empty<Entity>())
            {
                if (entity is not AttributeDefinition && entity.Bounds is { } box)
                {
                    points.AddRange(box.Corners().Select(c => c.TransformBy(transform)));
                }
            }

            foreach (var attribute in _attributes.Select(id => id.Resolve()).OfType<AttributeReference>().Where(a => !a.IsErased))
            {
                if (attribute.Bounds is { } box)
                {
                    points.AddRange(box.Corners());
                }
            }

            return Extents3d.Of(points);
        }
        finally
        {
            _boundsDepth--;
        }
    }

    private protected override void Transform(Matrix3d m)
    {
        var next = m * BlockTransform;
        var x = Vector3d.XAxis.TransformBy(next);
        var y = Vector3d.YAxis.TransformBy(next);
        var z = Vector3d.ZAxis.TransformBy(next);
        var mirrored = x.CrossProduct(y).Z < 0;
        _position = Point3d.Origin.TransformBy(next);
        _rotation = Arcs.NormalizeAngle(Math.Atan2(x.Y, x.X));
        _scale = new Scale3d(x.Length, mirrored ? -y.Length : y.Length, z.Length);
        foreach (var attribute in _attributes.Select(id => id.Resolve()).OfType<AttributeReference>())
        {
            attribute.TransformInternally(m);
        }
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        if (_boundsDepth > 16)
        {
            yield break;
        }

        var transform = BlockTransform;
        var parts = new List<Point3d[]>();
        _boundsDepth++;
        try
        {
            foreach (var entity in Definition?.Entities() ?? Enumerable.Empty<Entity>())
            {
                parts.AddRange(entity.Outline().Select(line => line.Select(p => p.TransformBy(transform)).ToArray()));
            }

            foreach (var attribute in _attributes.Select(id => id.Resolve()).OfType<AttributeReference>().Where(a => !a.IsErased))
            {
                parts.AddRange(attribute.Outline());
            }
        }
        finally
        {
            _boundsDepth--;
        }

        foreach (var part in parts)
        {
            yield return part;
        }
    }
}

/// <summary>The attribute references of a block reference.</summary>
public sealed class AttributeCollection : IEnumerable
{
    private readonly BlockReference _owner;

    internal AttributeCollection(BlockReference owner) => _owner = owner;

    public int Count => _owner.AttributeIds.Count(id => !id.IsErased);

    /// <summary>Adds the attribute to the (database-resident, write-open) block reference.</summary>
    public ObjectId AppendAttribute(AttributeReference attribute) => _owner.AppendAttribute(attribute);

    public IEnumerator GetEnumerator() => _owner.AttributeIds.Where(id => !id.IsErased).ToList().GetEnumerator();
}

public sealed class DynamicBlockReferenceProperty
{
    private readonly BlockReference _owner;

    internal DynamicBlockReferenceProperty(BlockReference owner, string name, bool readOnly)
    {
        _owner = owner;
        PropertyName = name;
        ReadOnly = readOnly;
    }

    public string PropertyName { get; }

    public bool ReadOnly { get; }

    /// <summary>The value; setting it needs the block reference open for write and a value of the same type.</summary>
    public object? Value
    {
        get => _owner.DynamicValue(PropertyName);
        set
        {
            if (ReadOnly)
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable, $"'{PropertyName}' is read-only.");
            }

            _owner.SetDynamicValue(PropertyName, value);
        }
    }
}

public sealed class DynamicBlockReferencePropertyCollection : IEnumerable
{
    private readonly List<DynamicBlockReferenceProperty> _items;

    internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> items) => _items = items;

    public int Count => _items.Count;

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
