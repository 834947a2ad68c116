// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Transactions: objects opened for write stay open until the outermost transaction ends. Commit keeps
// the changes (an inner commit hands them to its parent; the outermost one closes the objects, raises
// ObjectModified and files the step in the drawing's undo history). Abort, or Dispose without Commit,
// puts back every object's prior state and drops the objects appended inside.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public class TransactionManager
{
    private readonly Database _database;
    private readonly List<Transaction> _stack = new();

    internal TransactionManager(Database database) => _database = database;

    /// <summary>The innermost active transaction, or null.</summary>
    internal Transaction? Top => _stack.Count == 0 ? null : _stack[^1];

    public Transaction StartTransaction()
    {
        var transaction = new Transaction(_database, Top);
        _stack.Add(transaction);
        return transaction;
    }

    /// <summary>Behaves as <see cref="StartTransaction"/> in the stand-in.</summary>
    public Transaction StartOpenCloseTransaction() => StartTransaction();

    internal void Pop(Transaction transaction)
    {
        // AutoCAD reports ending a transaction that is not the innermost one with
        // eNotTopTransaction. This stub throws InvalidContext instead.
        if (Top != transaction)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidContext, "Transactions must end innermost first.");
        }

        _stack.RemoveAt(_stack.Count - 1);
    }
}

public class Transaction : IDisposable
{
    private readonly Database _database;
    private readonly Transaction? _parent;
    private readonly Dictionary<object, object?[]> _before = new(ReferenceEqualityComparer.Instance);
    private readonly List<object> _order = new();
    private readonly List<DBObject> _appended = new();
    private readonly HashSet<DBObject> _appendedSet = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<DBObject> _modified = new(ReferenceEqualityComparer.Instance);
    private readonly List<DBObject> _opened = new();
    private bool _ended;

    internal Transaction(Database database, Transaction? parent)
    {
        _database = database;
        _parent = parent;
    }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        EnsureActive();
        if (id.IsNull)
        {
            throw new Runtime.Exception(ErrorStatus.NullObjectId);
        }

        var obj = id.Resolve() ?? throw new Runtime.Exception(ErrorStatus.WasErased);
        if (obj.IsErased && !openErased)
        {
            throw new Runtime.Exception(ErrorStatus.WasErased);
        }

        // AutoCAD throws eOnLockedLayer when an entity on a locked layer is opened for write. This
        // stub has no layer check and opens it anyway.
        if (mode == OpenMode.ForWrite && !obj.IsWriteEnabled)
        {
            (obj.Db!.TransactionManager.Top ?? this).OpenForWrite(obj);
        }

        return obj;
    }

    /// <summary>Adds to the transaction an object just made resident (AppendEntity, SymbolTable.Add, SetAt...).</summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        EnsureActive();
        if (!obj.IsResident)
        {
            throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        }

        // When add is false, AutoCAD takes the object out of the transaction. This stub does
        // nothing in that case.
        if (add && !obj.IsWriteEnabled)
        {
            OpenForWrite(obj);
        }
    }

    public void Commit()
    {
        EnsureActive();
        _database.TransactionManager.Pop(this);
        _ended = true;
        if (_parent is not null)
        {
            _parent.Absorb(this);
            return;
        }

        foreach (var obj in _opened)
        {
            obj._writer = null;
        }

        var modified = _modified.Where(o => o.IsResident && !_appendedSet.Contains(o)).OrderBy(o => o._handle).ToList();
        if (_order.Count > 0 || _appended.Count > 0)
        {
            _database.Journal(_order.Select(o => (o, _before[o])).ToList(), _appended.ToList());
        }

        foreach (var obj in modified)
        {
            _database.RaiseModified(obj);
        }
    }

    public void Abort()
    {
        EnsureActive();
        _database.TransactionManager.Pop(this);
        _ended = true;
        Rollback();
    }

    /// <summary>Aborts when neither Commit nor Abort was called.</summary>
    public void Dispose()
    {
        if (!_ended)
        {
            Abort();
        }
    }

    internal void OpenForWrite(DBObject obj)
    {
        obj._writer = this;
        _opened.Add(obj);
    }

    internal void Appended(DBObject obj)
    {
        _appended.Add(obj);
        _appendedSet.Add(obj);
        if (!obj.IsWriteEnabled)
        {
            OpenForWrite(obj);
        }
    }

    /// <summary>Records the object's state before its first change inside this transaction.</summary>
    internal void Record(object target)
    {
        if (target is DBObject obj)
        {
            for (var t = this; t is not null; t = t._parent)
            {
                if (t._appendedSet.Contains(obj))
                {
                    return;
                }
            }

            _modified.Add(obj);
        }

        if (!_before.ContainsKey(target))
        {
            _before[target] = StateCopier.Capture(target);
            _order.Add(target);
        }
    }

    private void Absorb(Transaction child)
    {
        foreach (var target in child._order)
        {
            if (!_before.ContainsKey(target))
            {
                _before[target] = child._before[target];
                _order.Add(target);
            }
        }

        foreach (var obj in child._appended)
        {
            _appended.Add(obj);
            _appendedSet.Add(obj);
        }

        _modified.UnionWith(child._modified);
        foreach (var obj in child._opened)
        {
            if (obj._writer == child)
            {
                obj._writer = this;
            }

            _opened.Add(obj);
        }
    }

    private void Rollback()
    {
        for (int i = _order.Count - 1; i >= 0; i--)
        {
            StateCopier.Restore(_order[i], _before[_order[i]]);
        }

        for (int i = _appended.Count - 1; i >= 0; i--)
        {
            _database.Detach(_appended[i]);
        }

        foreach (var obj in _opened)
        {
            if (obj._writer == this)
            {
                obj._writer = _parent is not null && _parent.Holds(obj) ? _parent : null;
            }
        }
    }

    private bool Holds(DBObject obj) => _opened.Contains(obj) || (_parent?.Holds(obj) ?? false);

    private void EnsureActive()
    {
        if (_ended)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidContext, "The transaction has ended.");
        }
    }
}
