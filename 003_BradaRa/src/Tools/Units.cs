namespace BradaRa.Tools;

/// <summary>Unidades de desenho pelo nome curto ("m", "cm", "mm", "ft", "in").</summary>
public static class Units
{
    /// <summary>Metros por unidade; null para um nome vazio ou desconhecido.</summary>
    public static double? ToMeters(string unit) => unit switch
    {
        "mm" => 0.001,
        "cm" => 0.01,
        "dm" => 0.1,
        "m" => 1.0,
        "km" => 1000.0,
        "in" => 0.0254,
        "ft" => 0.3048,
        _ => null,
    };
}
