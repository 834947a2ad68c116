// Stand-in of the Revit API for building and testing without Revit.
// A document as the UI shows it: active view and selection. Nothing is drawn.
using System.Collections.Immutable;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        private readonly UIApplication _uiApplication;

        internal UIDocument(UIApplication uiApplication, Document document)
        {
            _uiApplication = uiApplication;
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }

        public Selection.Selection Selection { get; }

        /// <summary>Switching views is refused while a transaction is open (use RequestViewChange then).</summary>
        public View? ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value is null || !ReferenceEquals(value.Document, Document) || Document.GetElement(value.Id) is null)
                    throw new Exceptions.ArgumentException("The view is not a view of this document.");
                if (Document.ActiveTransaction is not null)
                    throw new Exceptions.InvalidOperationException("The active view cannot change while a transaction is open.");
                Document.ActiveViewId = value.Id;
                _uiApplication.RaiseViewActivated(Document, value);
            }
        }

        /// <summary>Switches to the view on the UI thread once the work in progress there is done.</summary>
        public void RequestViewChange(View view) => _uiApplication.Post(() => ActiveView = view);

        /// <summary>Would zoom to the elements; the stand-in only checks that they exist.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => Document.GetElement(id) is null))
                throw new Exceptions.ArgumentException("Some of the elements are not in the document.");
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document _document;

        internal Selection(Document document) => _document = document;

        /// <summary>The selected elements that still exist.</summary>
        public ICollection<ElementId> GetElementIds() => _document.SelectedIds.Where(id => _document.GetElement(id) is not null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => _document.GetElement(id) is null))
                throw new Exceptions.ArgumentException("Some of the elements are not in the document.");
            _document.SelectedIds = elementIds.Distinct().ToImmutableArray();
        }
    }
}
