/*
 * Holds the property and framing data that the professional declares, each numeric value paired
 * with its source through SourcedValue. Problems checks whether enough is declared and confirmed
 * to reach a conclusion. ComputeHash fingerprints the whole serialized object, so any change to
 * any property changes the hash.
 */
namespace BradaRa.Normativo;

public enum Intervention
{
    /// <summary>
    /// As the zero value, NaoInformado is what a new SiteContext starts with, and Problems flags
    /// it.
    /// </summary>
    NaoInformado,
    EdificacaoNova,
    Reforma,
    Ampliacao,
    Regularizacao,
}

/// <summary>Valor informado pelo profissional com a fonte (matrícula, levantamento...).</summary>
public sealed class SourcedValue
{
    /// <summary>
    /// Null means not informed; HasValue only reflects this, whatever Source contains.
    /// </summary>
    public double? Value { get; set; }
    public string Source { get; set; } = string.Empty;
    public bool HasValue => Value.HasValue;
}

/// <summary>Dados do imóvel e enquadramento declarados e confirmados pelo profissional.</summary>
public sealed class SiteContext
{
    /// <summary>
    /// Defaults to "sp-capital" when not set.
    /// </summary>
    public string Jurisdiction { get; set; } = "sp-capital";
    public string ProjectName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public List<string> Sqls { get; set; } = [];
    public bool MultipleLots { get; set; }
    public SourcedValue DeclaredLotAreaM2 { get; set; } = new();
    public string CoordinateSystem { get; set; } = string.Empty;
    public string IntendedUse { get; set; } = string.Empty;
    public string UseClassification { get; set; } = string.Empty;
    public Intervention Intervention { get; set; }
    public string InterventionDetail { get; set; } = string.Empty;
    public string ExistingConstruction { get; set; } = string.Empty;
    public List<string> AvailableDocuments { get; set; } = [];
    public string Zone { get; set; } = string.Empty;
    public string ZoneSource { get; set; } = string.Empty;
    public DateTime? ProtocolDate { get; set; }
    public string ProcessStatus { get; set; } = string.Empty;
    public List<string> KnownRestrictions { get; set; } = [];
    public List<string> SpecialRegimes { get; set; } = [];
    /// <summary>
    /// Must be set explicitly; an empty SpecialRegimes list alone does not count as verified.
    /// </summary>
    public bool SpecialRegimesChecked { get; set; }
    public SourcedValue ReferenceElevationM { get; set; } = new();
    public string ResponsibleProfessional { get; set; } = string.Empty;
    public bool ConfirmedByProfessional { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }

    /// <summary>Pendências que impedem uma conclusão, na linguagem do formulário do imóvel.</summary>
    public List<string> Problems()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(Zone)) problems.Add("Zona não informada.");
        else if (ZoneCatalog.Problem(Zone) is { } zone) problems.Add(zone);
        if (string.IsNullOrWhiteSpace(UseClassification)) problems.Add("Classificação do uso não informada.");
        if (Intervention == Intervention.NaoInformado) problems.Add("Tipo de intervenção não informado.");
        if (!SpecialRegimesChecked) problems.Add("Regimes especiais e restrições incidentes não verificados.");
        if (!ConfirmedByProfessional) problems.Add("Dados do imóvel não confirmados pelo profissional responsável.");
        else if (string.IsNullOrWhiteSpace(ResponsibleProfessional)) problems.Add("Profissional responsável não identificado.");
        // An empty list means no blocking problem; messages come in a fixed order (zone, use,
        // intervention, regimes, confirmation).
        return problems;
    }

    /// <summary>
    /// Unlike ModelSnapshot.ComputeHash, nothing is excluded, so ConfirmedAt and ProjectName also
    /// change the hash.
    /// </summary>
    public string ComputeHash() => NormativeJson.Hash(this);
}
