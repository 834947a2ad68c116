// Stand-in of the Revit API for building and testing without Revit.
// Datums: levels and grids.
namespace Autodesk.Revit.DB;

public class Level : Element
{
    private double _elevation;

    private Level(Document document, double elevation) : base(document, BuiltInCategory.OST_Levels)
    {
        _elevation = elevation;
        Rename(FreeName<Level>(document, "Level "));
    }

    public double Elevation => _elevation;

    /// <summary>Elevation from the project base point, which the stand-in keeps at the internal origin.</summary>
    public double ProjectElevation => _elevation;

    /// <summary>New level named "Level N" (first free N).</summary>
    public static Level Create(Document document, double elevation)
    {
        var level = new Level(document, elevation);
        document.Add(level);
        return level;
    }

    internal override void ValidateName(string name)
    {
        base.ValidateName(name);
        RequireUniqueName<Level>(name, _ => true);
    }

    internal override bool CanTransform => true;

    internal override void ApplyTransform(Transform transform)
    {
        if (!transform.IsTranslation)
            throw new Exceptions.ArgumentException("Levels can only be moved, not rotated.");
        Changing();
        _elevation += transform.Origin.Z;
    }

    internal override void PrepareCopy() => Rename(FreeName<Level>(Document, "Level "));
}

public class Grid : Element
{
    private Curve _curve;

    private Grid(Document document, Curve curve) : base(document, BuiltInCategory.OST_Grids)
    {
        _curve = curve;
        Rename(FreeName<Grid>(document, string.Empty));
    }

    public Curve Curve => _curve;

    /// <summary>New grid named with the first free number ("1", "2"...).</summary>
    public static Grid Create(Document document, Line line)
    {
        var grid = new Grid(document, line);
        document.Add(grid);
        return grid;
    }

    internal override void ValidateName(string name)
    {
        base.ValidateName(name);
        RequireUniqueName<Grid>(name, _ => true);
    }

    internal override BoundingBoxXYZ? Bounds() => BoundingBoxXYZ.Around(_curve.Tessellate());

    internal override bool CanTransform => true;

    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        _curve = _curve.Transformed(transform);
    }

    internal override void PrepareCopy() => Rename(FreeName<Grid>(Document, string.Empty));
}
