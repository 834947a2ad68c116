// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Cloning and purging. A clone copies the object's state; object-id fields are references (kept inside
// one drawing, looked up by name in another, where a missing layer, linetype, style or block is
// brought along), while id lists are owned objects cloned with it (a block's entities, an insert's
// attributes). Purge keeps only the ids nothing live refers to.
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database
{
    /// <summary>Clones entities of this drawing into the block (owner); attributes of block references come along.</summary>
    public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
    {
        var owner = id.Resolve() as BlockTableRecord
            ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "The stand-in clones entities into a block table record.");
        foreach (var source in identifiers.ToList())
        {
            if (source.Resolve() is not Entity { IsErased: false } entity)
            {
                throw new Runtime.Exception(ErrorStatus.WasErased, "Only live entities can be cloned.");
            }

            owner.Db!.CloneEntity(entity, owner, reference => reference, mapping, primary: true);
        }
    }

    /// <summary>
    /// Clones block definitions (or entities) of this drawing into the other drawing that owns
    /// <paramref name="id"/>, bringing the layers, linetypes, styles and nested blocks they use; records
    /// already there by name are kept (Ignore).
    /// </summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
    {
        var destination = id.Db ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
        var map = new Dictionary<ObjectId, ObjectId>();
        foreach (var source in identifiers.ToList())
        {
            switch (source.Resolve())
            {
                case BlockTableRecord:
                    var clone = destination.Import(source, map);
                    mapping.Add(new IdPair(source, clone, true, true));
                    break;
                case Entity { IsErased: false } entity when id.Resolve() is BlockTableRecord owner:
                    destination.CloneEntity(entity, owner, reference => destination.Import(reference, map), mapping, primary: true);
                    break;
                default:
                    throw new Runtime.Exception(ErrorStatus.InvalidInput, "The stand-in clones block definitions or entities.");
            }
        }
    }

    /// <summary>Makes the model space of the other drawing a block of this one, named blockName.</summary>
    public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
    {
        SymbolUtilityServices.ValidateSymbolName(blockName, false);
        var blocks = (BlockTable)BlockTableId.Resolve()!;
        if (blocks.Find(blockName) is { IsErased: false })
        {
            throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"Block '{blockName}' already exists.");
        }

        var block = new BlockTableRecord();
        block.SetNameInternally(blockName);
        var blockId = blocks.AddInternal(block);
        var map = new Dictionary<ObjectId, ObjectId>();
        foreach (var entity in ((BlockTableRecord)dataBase.ModelSpaceId.Resolve()!).Entities().ToList())
        {
            CloneEntity(entity, block, reference => Import(reference, map), null, primary: false);
        }

        return blockId;
    }

    /// <summary>Removes from the collection every id that something live in the drawing refers to.</summary>
    public void Purge(ObjectIdCollection ids)
    {
        var referenced = new HashSet<ObjectId>
        {
            _header.Clayer, _header.Celtype, _header.Textstyle, _header.Dimstyle, _header.CurrentLayout,
        };
        foreach (var obj in _objects.Values.Where(o => !o.IsErased))
        {
            foreach (var field in StateCopier.Fields(obj.GetType()))
            {
                if (field.Name == OwnerField)
                {
                    continue;
                }

                switch (field.GetValue(obj))
                {
                    case ObjectId reference:
                        referenced.Add(reference);
                        break;
                    case ObjectId[] references:
                        referenced.UnionWith(references);
                        break;
                }
            }
        }

        foreach (var id in ids.ToList())
        {
            if (referenced.Contains(id) || IsBuiltIn(id.Resolve()))
            {
                ids.Remove(id);
            }
        }
    }

    private const string OwnerField = "_ownerId";

    private static bool IsBuiltIn(DBObject? obj) => obj switch
    {
        LayerTableRecord layer => layer.Name == "0",
        LinetypeTableRecord linetype => linetype.Name is "ByBlock" or "ByLayer" or "Continuous",
        BlockTableRecord block => block.IsLayout,
        RegAppTableRecord app => app.Name == "ACAD",
        _ => false,
    };

    private ObjectId CloneEntity(Entity source, BlockTableRecord owner, Func<ObjectId, ObjectId> mapReference, IdMapping? mapping, bool primary)
    {
        var clone = (Entity)source.CloneDetached();
        MapReferences(clone, mapReference);
        var attributes = clone is BlockReference cloneReference ? new List<ObjectId>(cloneReference.AttributeIds) : null;
        (clone as BlockReference)?.AttributeIds.Clear();
        var cloneId = owner.AppendInternal(clone);
        mapping?.Add(new IdPair(source.ObjectId, cloneId, true, primary));
        if (clone is BlockReference reference && attributes is not null)
        {
            foreach (var attributeId in attributes)
            {
                if (attributeId.Resolve() is AttributeReference { IsErased: false } attribute)
                {
                    var attributeClone = (AttributeReference)attribute.CloneDetached();
                    MapReferences(attributeClone, mapReference);
                    var newId = Register(attributeClone, cloneId);
                    reference.AttributeIds.Add(newId);
                    mapping?.Add(new IdPair(attributeId, newId, true, false));
                }
            }
        }

        return cloneId;
    }

    private static void MapReferences(DBObject clone, Func<ObjectId, ObjectId> mapReference)
    {
        foreach (var field in StateCopier.Fields(clone.GetType()))
        {
            if (field.Name == OwnerField)
            {
                continue;
            }

            switch (field.GetValue(clone))
            {
                case ObjectId reference when !reference.IsNull:
                    field.SetValue(clone, mapReference(reference));
                    break;
                case ObjectId[] references:
                    field.SetValue(clone, references.Select(r => r.IsNull ? r : mapReference(r)).ToArray());
                    break;
            }
        }
    }

    /// <summary>This drawing's counterpart of another drawing's record: found by name, else cloned here.</summary>
    private ObjectId Import(ObjectId source, Dictionary<ObjectId, ObjectId> map)
    {
        if (source.IsNull || ReferenceEquals(source.Db, this))
        {
            return source;
        }

        if (map.TryGetValue(source, out var known))
        {
            return known;
        }

        if (source.Resolve() is not SymbolTableRecord record || TableFor(record) is not { } table)
        {
            return ObjectId.Null;
        }

        if (table.Find(record.Name) is { IsErased: false } existing)
        {
            return map[source] = existing.ObjectId;
        }

        var clone = (SymbolTableRecord)record.CloneDetached();
        if (clone is BlockTableRecord block)
        {
            block.ResetForClone();
        }

        MapReferences(clone, reference => Import(reference, map));
        var cloneId = table.AddInternal(clone);
        map[source] = cloneId;
        if (record is BlockTableRecord sourceBlock)
        {
            foreach (var entity in sourceBlock.Entities().ToList())
            {
                CloneEntity(entity, (BlockTableRecord)clone, reference => Import(reference, map), null, primary: false);
            }
        }

        return cloneId;
    }

    private SymbolTable? TableFor(SymbolTableRecord record) => (record switch
    {
        BlockTableRecord => BlockTableId,
        LayerTableRecord => LayerTableId,
        LinetypeTableRecord => LinetypeTableId,
        TextStyleTableRecord => TextStyleTableId,
        DimStyleTableRecord => DimStyleTableId,
        RegAppTableRecord => RegAppTableId,
        _ => ObjectId.Null,
    }).Resolve() as SymbolTable;
}
