using System.Text.Json;

namespace BradaRa.Normativo;

/// <summary>
/// Pacote de regras normativas publicado para avaliação: regras curadas, dispositivos,
/// transições de regime e conteúdo fixado por hash.
/// </summary>
public sealed class RulePack
{
    public string Code { get; set; } = "sp-capital";
    public int Version { get; set; }
    public string Jurisdiction { get; set; } = "sp-capital";
    public bool Published { get; set; }
    public bool Synthetic { get; set; }
    public string PublishedBy { get; set; } = string.Empty;
    public DateTimeOffset? PublishedAt { get; set; }
    public List<RuleVersionSpec> Rules { get; set; } = [];
    public List<ProvisionRef> Provisions { get; set; } = [];
    public List<TransitionSpec> Transitions { get; set; } = [];
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>Hash do conteúdo do pacote (o próprio campo hash não entra no cálculo).</summary>
    public string ComputeHash()
    {
        var saved = ContentHash; ContentHash = string.Empty;
        try { return NormativeJson.Hash(this); }
        finally { ContentHash = saved; }
    }

    public ProvisionRef? FindProvision(string id) => Provisions.FirstOrDefault(p => p.Id == id);
}

/// <summary>Uma regra de família de cálculo, curada, com estado e calibração.</summary>
public sealed class RuleVersionSpec
{
    public string RuleId { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
    public string Family { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public CurationStatus Status { get; set; }
    public Severity Severity { get; set; } = Severity.Media;
    public List<string> ProvisionIds { get; set; } = [];
    public List<ParameterRow> Parameters { get; set; } = [];
    public List<ExceptionSpec> Exceptions { get; set; } = [];
    /// <summary>Excepções citadas na lei que o catálogo não avalia; aparecem no resultado como reserva.</summary>
    public List<string> ExceptionsNotEvaluated { get; set; } = [];
    /// <summary>Regimes especiais cuja ausência a regra verifica; outros regimes declarados tornam inconclusivo.</summary>
    public List<string> HandledSpecialRegimes { get; set; } = [];
    public string MeasurementCriteria { get; set; } = string.Empty;
    public string SuggestedAlternative { get; set; } = string.Empty;
    /// <summary>Precisão da comparação, na unidade da grandeza (frações 0,0001; metros 0,005).</summary>
    public double Precision { get; set; } = 0.0001;
    public ReviewInfo? Review { get; set; }
}

/// <summary>
/// Linha de parâmetros: limites de uma grandeza da norma, sob condições e vigência. As condições
/// numéricas são faixas com operadores de comparação, separadas por ;.
/// </summary>
public sealed class ParameterRow
{
    public string Id { get; set; } = string.Empty;
    /// <summary>Condições; valor exato, "*" ou faixa numérica ("< 10").</summary>
    public SortedDictionary<string, string> When { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Limite máximo.</summary>
    public double? Max { get; set; }
    /// <summary>Limite mínimo.</summary>
    public double? Min { get; set; }
    /// <summary>razao | m (frações em 0..1; recuos e altura em metros).</summary>
    public string Unit { get; set; } = "razao";
    /// <summary>Base em que a razão incide: area-lote ou area-lote-liquida. Vazio = área de lote.</summary>
    public string LotAreaBasis { get; set; } = string.Empty;
    public List<string> ProvisionIds { get; set; } = [];
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveUntil { get; set; }
    public string Regime { get; set; } = string.Empty;
    /// <summary>Divergência relativa tolerada para a regra de consistência entre áreas.</summary>
    public double? RelativeTolerance { get; set; }
    public string Notes { get; set; } = string.Empty;
}

/// <summary>Exceção citada na lei, com disposição que um limite não expressa.</summary>
public sealed class ExceptionSpec
{
    public string Id { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ExceptionEffect Effect { get; set; }
    public SortedDictionary<string, string> When { get; set; } = new(StringComparer.Ordinal);
    public List<string> ProvisionIds { get; set; } = [];
}

public sealed class TransitionSpec
{
    public string Id { get; set; } = string.Empty;
    public string RegimeBefore { get; set; } = string.Empty;
    public string RegimeAfter { get; set; } = string.Empty;
    public DateTime ChangeDate { get; set; }
    public string Description { get; set; } = string.Empty;
    public List<string> ProvisionIds { get; set; } = [];
}

public sealed class ProvisionRef
{
    public string Id { get; set; } = string.Empty;
    public string DocumentCode { get; set; } = string.Empty;
    public string DocumentTitle { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string SourceHash { get; set; } = string.Empty;
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveUntil { get; set; }
}

/// <summary>Trilha mínima: quem preparou, quem conferiu, quando, casos já revistos.</summary>
public sealed class ReviewInfo
{
    public string PreparedBy { get; set; } = string.Empty;
    public string ReviewedBy { get; set; } = string.Empty;
    public DateTimeOffset? ReviewedAt { get; set; }
    public string TechnicalReviewer { get; set; } = string.Empty;
    public int ReviewedCases { get; set; }
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Alerta jurídico já existente, referenciado pelo dispositivo afetado. O alerta é lançado
/// externamente e aqui apenas referenciado.
/// </summary>
public sealed class LegalAlertRef
{
    public string Id { get; set; } = string.Empty;
    public string DocumentCode { get; set; } = string.Empty;
    public List<string> ProvisionIds { get; set; } = [];
    public string ProvisionPath { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
}

/// <summary>Entorno da avaliação: data da consulta e alertas conhecidos até ela.</summary>
public sealed class AnalysisEnvironment
{
    public DateTime AnalysisDate { get; set; }
    public List<LegalAlertRef> ActiveAlerts { get; set; } = [];
    /// <summary>Documentos-fonte com alteração detectada na verificação de integridade ainda não validada por análise jurídica.</summary>
    public List<string> DocumentsWithUnvalidatedChanges { get; set; } = [];
    /// <summary>Se false (homologação), a ausência de aprovação vira aviso em vez de bloqueio.</summary>
    public bool Production { get; set; } = true;
}

/// <summary>Caso concreto do conjunto de testes de uma regra, com o resultado esperado.</summary>
public sealed class RuleTestCase
{
    public string Name { get; set; } = string.Empty;
    public DateTime AnalysisDate { get; set; }
    public ModelSnapshot Snapshot { get; set; } = new ModelSnapshot();
    public SiteContext Context { get; set; } = new SiteContext();
    public Outcome ExpectedOutcome { get; set; }
    public double? ExpectedValue { get; set; }
    public double Tolerance { get; set; } = 1e-6;
    public string ReviewedBy { get; set; } = string.Empty;
}

public sealed class SelfTestReport
{
    public List<(bool Ok, string Check)> Checks { get; } = [];
    public bool Passed => Checks.Count > 0 && Checks.All(c => c.Ok);
    public void Add(bool ok, string check) => Checks.Add((ok, check));
    public override string ToString() => string.Join("\n", Checks.Select(c => (c.Ok ? "[ok] " : "[FALHA] ") + c.Check));
}
