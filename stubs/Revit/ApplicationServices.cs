// Stand-in of the Revit API for building and testing without Revit.
// The session: its open documents, version strings and the document events.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public class Application
{
    private readonly List<Document> _documents = new();

    /// <summary>Stand-in only: a session with no documents open.</summary>
    public Application()
    {
    }

    public string VersionName => "Revit API stand-in";

    internal string VersionNumber => "2026";

    public string VersionBuild => "stand-in";

    public DocumentSet Documents => new(_documents);

    /// <summary>Shortest line the model accepts, in feet.</summary>
    public double ShortCurveTolerance => Line.ShortCurveTolerance;

    /// <summary>Stand-in only: opens a new, empty project (project information only; the test adds the rest).
    /// <paramref name="pathName"/> empty means never saved; <paramref name="centralModelPath"/> makes it workshared.</summary>
    public Document CreateDocument(string title, string pathName = "", string? centralModelPath = null, bool isReadOnly = false)
    {
        var document = new Document(this, title, pathName, centralModelPath, isReadOnly);
        _documents.Add(document);
        return document;
    }

    internal event EventHandler<DocumentChangedEventArgs>? DocumentChanged;

    internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
}

/// <summary>The session as an external application sees it at startup.</summary>
public class ControlledApplication
{
    private readonly Application _application;

    internal ControlledApplication(Application application) => _application = application;

    public string VersionNumber => _application.VersionNumber;

    public string VersionBuild => _application.VersionBuild;

    /// <summary>Raised after each commit and undo, on the thread that made the change.</summary>
    public event EventHandler<DocumentChangedEventArgs> DocumentChanged
    {
        add => _application.DocumentChanged += value;
        remove => _application.DocumentChanged -= value;
    }

    /// <summary>Never raised: the stand-in has no central model.</summary>
    public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
    {
        add { }
        remove { }
    }

    /// <summary>Never raised: the stand-in does not close documents.</summary>
    public event EventHandler<DocumentClosingEventArgs> DocumentClosing
    {
        add { }
        remove { }
    }
}

public class DocumentSet : IEnumerable<Document>
{
    private readonly List<Document> _documents;

    internal DocumentSet(IEnumerable<Document> documents) => _documents = documents.ToList();

    public IEnumerator<Document> GetEnumerator() => _documents.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
