/*
 * Parts of the server answers that the normative window shows beyond the basic fields: the rule
 * pack in force (coverage), the topics left out of the coverage and the sources quoted in a
 * consultation. Plain data; string members start empty like the other module types.
 */
namespace BradaRa.Agent.Normativo;

/// <summary>Pacote de regras vigente informado na cobertura.</summary>
public sealed class CoveragePack
{
    public int Version { get; set; }
    public bool Published { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
}

/// <summary>Tema fora da cobertura, com o motivo.</summary>
public sealed class CoverageExclusion
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Trecho citado numa consulta: apelido no texto, documento, dispositivo e link oficial.</summary>
public sealed class ConsultSource
{
    public string Alias { get; set; } = string.Empty;
    public string DocumentTitle { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Excerpt { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;

    /// <summary>Ato normativo; false = material de apoio.</summary>
    public bool IsNormative { get; set; }
}
