using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>
/// Unidades do CONTRATO da ferramenta: tudo em METROS e GRAUS (o que o modelo escreve).
/// A API interna do Revit usa PÉS e RADIANOS — a conversão fica concentrada aqui.
/// </summary>
public static class Units
{
    public const double FeetPerMeter = 3.280839895013123;

    public static double ToFeet(double meters) => meters / 0.3048;
    public static double ToMeters(double feet) => Math.Round(feet * 0.3048, 4);
    public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    public static double ToDegrees(double radians) => Math.Round(radians * 180.0 / Math.PI, 3);
    public static double SquareFeetToSquareMeters(double sqft) => Math.Round(sqft * 0.09290304, 3);
    public static double CubicFeetToCubicMeters(double cuft) => Math.Round(cuft * 0.028316846592, 3);

    public static XYZ PointFromMeters(double x, double y, double z) =>
        new(ToFeet(x), ToFeet(y), ToFeet(z));

    public static double[] ToMeters(XYZ p) => [ToMeters(p.X), ToMeters(p.Y), ToMeters(p.Z)];
    public static double[] ToMeters2D(XYZ p) => [ToMeters(p.X), ToMeters(p.Y)];
}
