// Stand-in of the Revit API for building and testing without Revit.
// Document events. The stand-in raises DocumentChanged on commit and on undo; it has no central
// model to synchronize with and never closes documents, so the other two are declared for subscribers only.
namespace Autodesk.Revit.DB.Events;

public class DocumentChangedEventArgs : EventArgs
{
    private readonly Document _document;
    private readonly string _transactionName;
    private readonly ChangeSet _changes;

    internal DocumentChangedEventArgs(Document document, UndoOperation operation, string transactionName, ChangeSet changes)
    {
        _document = document;
        Operation = operation;
        _transactionName = transactionName;
        _changes = changes.Copy();
    }

    public UndoOperation Operation { get; }

    public Document GetDocument() => _document;

    public ICollection<ElementId> GetAddedElementIds() => Ids(_changes.Added);

    public ICollection<ElementId> GetModifiedElementIds() => Ids(_changes.Modified);

    public ICollection<ElementId> GetDeletedElementIds() => Ids(_changes.Deleted);

    public IList<string> GetTransactionNames() => new List<string> { _transactionName };

    private static ICollection<ElementId> Ids(IEnumerable<long> ids) => ids.OrderBy(i => i).Select(i => new ElementId(i)).ToList();
}

public class DocumentClosingEventArgs : EventArgs
{
    private DocumentClosingEventArgs(Document document) => Document = document;

    public Document Document { get; }
}

public class DocumentSynchronizedWithCentralEventArgs : EventArgs
{
    private DocumentSynchronizedWithCentralEventArgs(Document document) => Document = document;

    public Document Document { get; }
}
