// Stand-in of the Revit API for building and testing without Revit.
// FilteredElementCollector over a document's elements (optionally those a view shows) and element filters.
namespace Autodesk.Revit.DB;

public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _document;
    private readonly View? _view;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document) => _document = document;

    /// <summary>Only the elements the view shows (see View.Shows).</summary>
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        _document = document;
        _view = document.GetElement(viewId) as View
            ?? throw new Exceptions.ArgumentException($"{viewId} is not a view of the document.");
    }

    /// <summary>
    /// This stub accepts any type and matches subclasses through IsInstanceOfType. Revit throws an
    /// ArgumentException for API-only classes such as Room, which must be collected through a
    /// native base class such as SpatialElement.
    /// </summary>
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);

    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);

    public int GetElementCount() => Matches().Count();

    public IEnumerator<Element> GetEnumerator() => Matches().ToList().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private FilteredElementCollector Where(Func<Element, bool> filter)
    {
        _filters.Add(filter);
        return this;
    }

    private IEnumerable<Element> Matches() =>
        _document.Elements.Where(e => (_view is null || _view.Shows(e)) && _filters.All(f => f(e)));
}

public abstract class ElementFilter
{
    private protected ElementFilter()
    {
    }

    internal abstract bool Passes(Element element);
}

/// <summary>Elements on one level.</summary>
public class ElementLevelFilter : ElementFilter
{
    private readonly ElementId _levelId;

    public ElementLevelFilter(ElementId levelId) => _levelId = levelId;

    internal override bool Passes(Element element) => element.LevelId == _levelId;
}
