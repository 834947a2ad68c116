// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Documents: each open drawing has its database and editor; the collection tracks the active one and
// raises the document events. The stand-in opens no files: Add and Open start new empty drawings.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices;

public sealed class DocumentCollection : IEnumerable
{
    private static readonly AsyncLocal<bool> CommandContext = new();

    private readonly List<Document> _documents = new();
    private Document? _active;
    private int _untitled;

    internal DocumentCollection()
    {
    }

    public int Count => _documents.Count;

    /// <summary>The active drawing; setting it raises DocumentBecameCurrent.</summary>
    public Document? MdiActiveDocument
    {
        get => _active;
        set
        {
            if (value is not null && !_documents.Contains(value))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "The document is not open.");
            }

            if (ReferenceEquals(value, _active))
            {
                return;
            }

            _active = value;
            if (value is not null)
            {
                DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }
    }

    public event EventHandler<DocumentCollectionEventArgs>? DocumentCreated;

    public event EventHandler<DocumentCollectionEventArgs>? DocumentBecameCurrent;

    public event EventHandler<DocumentCollectionEventArgs>? DocumentToBeDestroyed;

    public event EventHandler<DocumentDestroyedEventArgs>? DocumentDestroyed;

    /// <summary>Stand-in only: a new drawing ("DrawingN.dwg"; the template is not read) that becomes the active one.</summary>
    public Document Add(string templateFileName) => Adopt(new Document($"Drawing{++_untitled}.dwg", named: false, readOnly: false));

    /// <summary>Stand-in only: a new empty drawing under this file name (no file is read), made active.</summary>
    public Document Open(string fileName, bool forReadOnly = false) => Adopt(new Document(System.IO.Path.GetFullPath(fileName), named: true, readOnly: forReadOnly));

    internal static bool InCommandContext => CommandContext.Value;

    internal async Task RunInCommandContext(Func<object?, Task> callback, object? data)
    {
        var previous = CommandContext.Value;
        CommandContext.Value = true;
        try
        {
            await callback(data).ConfigureAwait(true);
        }
        finally
        {
            CommandContext.Value = previous;
        }
    }

    internal void Close(Document document)
    {
        if (!_documents.Contains(document))
        {
            return;
        }

        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
        _documents.Remove(document);
        document.IsDisposed = true;
        if (ReferenceEquals(_active, document))
        {
            _active = null;
        }

        DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(document.Name));
        if (_active is null && _documents.Count > 0)
        {
            MdiActiveDocument = _documents[^1];
        }
    }

    private Document Adopt(Document document)
    {
        _documents.Add(document);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        MdiActiveDocument = document;
        return document;
    }

    public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();
}

public static class DocumentCollectionExtension
{
    /// <summary>Runs the callback in the command context, where Editor.CommandAsync may run commands.</summary>
    public static Task ExecuteInCommandContextAsync(this DocumentCollection docCol, Func<object, Task> callback, object data) =>
        docCol.RunInCommandContext(d => callback(d!), data);
}

public sealed class DocumentCollectionEventArgs : EventArgs
{
    internal DocumentCollectionEventArgs(Document document) => Document = document;

    public Document Document { get; }
}

public sealed class DocumentDestroyedEventArgs : EventArgs
{
    internal DocumentDestroyedEventArgs(string fileName) => FileName = fileName;

    public string FileName { get; }
}

public sealed class CommandEventArgs : EventArgs
{
    internal CommandEventArgs(string globalCommandName) => GlobalCommandName = globalCommandName;

    public string GlobalCommandName { get; }
}

public enum DocumentLockMode
{
    Write = 2,
    Read = 32,
}

/// <summary>A lock on a document; released on Dispose (locks nest).</summary>
public sealed class DocumentLock : IDisposable
{
    private Document? _document;

    internal DocumentLock(Document document) => _document = document;

    public void Dispose()
    {
        _document?.Unlock();
        _document = null;
    }
}

public sealed partial class Document
{
    private string? _command;
    private int _locks;

    internal Document(string name, bool named, bool readOnly)
    {
        Name = name;
        IsNamedDrawing = named;
        IsReadOnly = readOnly;
        Database = new Database(true, false) { Filename = named ? name : string.Empty };
        Editor = new Editor(this);
        Database.HeaderChanged += variable =>
        {
            if (ReferenceEquals(Core.Application.DocumentManager.MdiActiveDocument, this))
            {
                Core.Application.RaiseSystemVariableChanged(variable);
            }
        };
    }

    public Database Database { get; }

    public Editor Editor { get; }

    /// <summary>The full path of a saved drawing; "DrawingN.dwg" for a new one.</summary>
    public string Name { get; }

    public bool IsNamedDrawing { get; }

    public bool IsReadOnly { get; }

    public bool IsDisposed { get; internal set; }

    /// <summary>Names of the commands running, or empty.</summary>
    public string CommandInProgress => _command ?? string.Empty;

    public event EventHandler<CommandEventArgs>? CommandWillStart;

    public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails)
    {
        if (IsDisposed)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidContext, "The document is closed.");
        }

        _locks++;
        return new DocumentLock(this);
    }

    /// <summary>Stand-in only: closes the drawing without saving (raises DocumentToBeDestroyed and DocumentDestroyed).</summary>
    public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);

    internal void Unlock() => _locks = Math.Max(0, _locks - 1);

    internal Task RunCommand(string name, Action body)
    {
        if (!DocumentCollection.InCommandContext)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidContext, "Commands run only in the command context (ExecuteInCommandContextAsync).");
        }

        CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        _command = name;
        try
        {
            body();
            return Task.CompletedTask;
        }
        finally
        {
            _command = null;
        }
    }
}
