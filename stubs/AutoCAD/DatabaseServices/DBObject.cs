// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// DBObject: the base of everything stored in a drawing. An object is either new (not in a database, freely
// writable) or database-resident with a handle; a resident object can be changed only while open for
// write in a transaction. Every change first records the object's prior state in the innermost
// transaction, which is how Abort (and UNDO) put things back.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Marks bookkeeping fields that a rollback leaves alone.</summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class NotUndoneAttribute : Attribute
{
}

public abstract class DBObject : IDisposable
{
    [NotUndone] internal Database? _database;
    [NotUndone] internal long _handle;
    [NotUndone] internal Transaction? _writer;
    [NotUndone] internal bool _detached;

    private ObjectId _ownerId;
    private bool _erased;

    public ObjectId ObjectId => _database is null ? ObjectId.Null : new ObjectId(_database, _handle);

    public Handle Handle => new(_handle);

    public ObjectId OwnerId => _ownerId;

    public bool IsErased => _erased || _detached;

    public bool IsWriteEnabled => !IsResident || _writer is not null;

    internal bool IsResident => _database is not null && !_detached;

    internal Database? Db => IsResident ? _database : null;

    public RXClass GetRXClass() => new(GetType().Name, DxfName);

    /// <summary>The DXF name of the object's class.</summary>
    internal virtual string DxfName => GetType().Name.ToUpperInvariant();

    public void UpgradeOpen()
    {
        if (IsWriteEnabled)
        {
            return;
        }

        var top = _database!.TransactionManager.Top ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
        top.OpenForWrite(this);
    }

    public void Erase() => Erase(true);

    /// <summary>Erases (true) or unerases (false) the object; it stays in the database either way.</summary>
    public void Erase(bool erasing)
    {
        if (!IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        }

        if (_erased == erasing)
        {
            return;
        }

        Modifying();
        _erased = erasing;
        OnErased(erasing);
        _database!.RaiseErased(this, erasing);
    }

    /// <summary>Resident objects are released by their database; nothing to free here.</summary>
    public void Dispose()
    {
    }

    /// <summary>Called after the erase flag changed (a block definition takes its entities along).</summary>
    private protected virtual void OnErased(bool erasing)
    {
    }

    /// <summary>Checks that the object may change and records its prior state for rollback.</summary>
    private protected void Modifying() => Database.BeforeChange(this, enforce: true);

    /// <summary>Records the prior state without the open check (changes the API makes on the caller's behalf).</summary>
    internal void ModifyingInternally() => Database.BeforeChange(this, enforce: false);

    internal void SetOwner(ObjectId owner) => _ownerId = owner;

    internal void SetErasedInternally(bool erased) => _erased = erased;

    /// <summary>A detached copy of this object's state (collections copied), not in any database.</summary>
    internal DBObject CloneDetached()
    {
        var clone = (DBObject)MemberwiseClone();
        StateCopier.DeepenCollections(clone);
        clone._database = null;
        clone._handle = 0;
        clone._writer = null;
        clone._detached = false;
        clone._ownerId = ObjectId.Null;
        clone._erased = false;
        return clone;
    }
}

/// <summary>Copies and restores the undoable fields of an object by reflection.</summary>
internal static class StateCopier
{
    private static readonly ConcurrentDictionary<Type, FieldInfo[]> Cache = new();

    internal static FieldInfo[] Fields(Type type) => Cache.GetOrAdd(type, t =>
    {
        var fields = new List<FieldInfo>();
        for (var current = t; current is not null && current != typeof(object); current = current.BaseType)
        {
            foreach (var field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.GetCustomAttribute<NotUndoneAttribute>() is null && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    fields.Add(field);
                }
            }
        }

        return fields.ToArray();
    });

    public static object?[] Capture(object target)
    {
        var fields = Fields(target.GetType());
        var values = new object?[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            values[i] = Copy(fields[i].GetValue(target));
        }

        return values;
    }

    public static void Restore(object target, object?[] values)
    {
        var fields = Fields(target.GetType());
        for (int i = 0; i < fields.Length; i++)
        {
            fields[i].SetValue(target, Copy(values[i]));
        }
    }

    public static void DeepenCollections(object target)
    {
        foreach (var field in Fields(target.GetType()))
        {
            field.SetValue(target, Copy(field.GetValue(target)));
        }
    }

    /// <summary>Collections are copied (one level; their items are values or immutable); anything else is shared.</summary>
    private static object? Copy(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case Array array:
                return array.Clone();
            case IList list when value.GetType().IsGenericType:
                return Activator.CreateInstance(value.GetType(), list);
            case IDictionary when value.GetType().IsGenericType:
                var comparer = value.GetType().GetProperty("Comparer")!.GetValue(value);
                var copy = (IDictionary)Activator.CreateInstance(value.GetType(), comparer)!;
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    copy.Add(entry.Key, entry.Value);
                }

                return copy;
            default:
                return value;
        }
    }
}

public sealed class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs(DBObject obj) => DBObject = obj;

    public DBObject DBObject { get; }
}

public sealed class ObjectErasedEventArgs : EventArgs
{
    internal ObjectErasedEventArgs(DBObject obj, bool erased)
    {
        DBObject = obj;
        Erased = erased;
    }

    public DBObject DBObject { get; }

    /// <summary>True when the object was erased, false when it was unerased.</summary>
    public bool Erased { get; }
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
