namespace BradaRa.Normativo.Domain;

/// <summary>Uma grandeza medida ou declarada que entrou no cálculo, com a procedência.</summary>
public sealed class Measurement
{
    public string Name { get; set; } = string.Empty;
    public double Value { get; set; }
    public string Unit { get; set; } = string.Empty;
    public ValueOrigin Origin { get; set; }
    public string Method { get; set; } = string.Empty;
    public List<string> ElementIds { get; set; } = [];
}
