// Stand-in of the Revit API for building and testing without Revit.
// Transactions with real rollback (snapshot and restore of the model), plus failure handling:
// warnings that a commit brings up go through the failures preprocessor.
namespace Autodesk.Revit.DB;

public class Transaction : IDisposable
{
    private readonly Document _document;
    private readonly string _name;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private FailureHandlingOptions _options = new();
    private ModelState? _before;
    private HashSet<string> _warningsBefore = new();

    public Transaction(Document document, string name)
    {
        _document = document;
        _name = name;
    }

    public TransactionStatus GetStatus() => _status;

    public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();

    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Exceptions.InvalidOperationException("The transaction has already been started.");
        _document.BeginTransaction(this);
        _before = _document.Capture();
        _warningsBefore = ModelChecks.Evaluate(_document).Select(f => f.Key).ToHashSet();
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        RequireStarted();

        var changes = _document.Changes;
        var touched = changes.Added.Union(changes.Modified).ToHashSet();
        var failures = ModelChecks.Evaluate(_document)
            .Where(f => !_warningsBefore.Contains(f.Key) || f.GetFailingElements().Any(id => touched.Contains(id.Value)))
            .ToList();
        var accessor = new FailuresAccessor(failures);
        var result = failures.Count > 0 && _options.Preprocessor is { } preprocessor
            ? preprocessor.PreprocessFailures(accessor)
            : FailureProcessingResult.Continue;
        if (result == FailureProcessingResult.ProceedWithRollBack)
            return RollBack();

        _document.EndTransaction();
        _status = TransactionStatus.Committed;
        if (!changes.IsEmpty)
        {
            _document.PushUndo(new UndoRecord(_name, _before!, changes));
            _document.RaiseChanged(UndoOperation.TransactionCommitted, _name, changes);
        }
        return _status;
    }

    public TransactionStatus RollBack()
    {
        RequireStarted();
        _document.Restore(_before!);
        _document.EndTransaction();
        return _status = TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }

    private void RequireStarted()
    {
        if (_status != TransactionStatus.Started || !ReferenceEquals(_document.ActiveTransaction, this))
            throw new Exceptions.InvalidOperationException("The transaction has not been started.");
    }
}

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor { get; private set; }

    /// <summary>The stand-in keeps no failures after a rollback either way.</summary>
    public void SetClearAfterRollback(bool clearAfterRollback)
    {
    }

    public void SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => Preprocessor = preprocessor;

    internal FailureHandlingOptions Copy() => new() { Preprocessor = Preprocessor };
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public class FailureMessage
{
    internal FailureMessage(string description, IEnumerable<ElementId> failingElements)
    {
        Description = description;
        FailingElements = failingElements.OrderBy(id => id.Value).ToList();
    }

    internal string Description { get; }

    internal List<ElementId> FailingElements { get; }

    internal string Key => Description + "|" + string.Join(",", FailingElements.Select(id => id.Value));

    public string GetDescriptionText() => Description;

    public ICollection<ElementId> GetFailingElements() => FailingElements.ToList();
}

public class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureMessage message) => Message = message;

    internal FailureMessage Message { get; }

    public string GetDescriptionText() => Message.Description;

    /// <summary>
    /// GetSeverity here is fixed at Warning for every failure, unlike Revit, which gives each
    /// failure its own severity, errors included.
    /// </summary>
    public FailureSeverity GetSeverity() => FailureSeverity.Warning;
}

public class FailuresAccessor
{
    private readonly List<FailureMessageAccessor> _messages;

    internal FailuresAccessor(IEnumerable<FailureMessage> failures) =>
        _messages = failures.Select(f => new FailureMessageAccessor(f)).ToList();

    public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

    /// <summary>Dismisses a warning for this transaction (it stays in the document's warnings while its cause does).</summary>
    public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
}
