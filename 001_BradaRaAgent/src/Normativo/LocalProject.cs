/*
 * Plain data types for the normative module, with no behaviour beyond ExtractionMapping.IsEmpty.
 * ProjectBinding records which project and file the open document is tied to. ExtractionMapping
 * holds a list of MappingRule entries together with the extraction settings, and MappingCandidates
 * lists the real options taken from the open project. CorrectionOutcome, MappingSuggestion and
 * MappingSuggestResult carry the results of correcting or suggesting a mapping. String and list
 * members start empty, so a new instance has no nulls in them.
 */
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>
/// Vínculo local entre o documento aberto e um projeto do módulo: identificador do projeto,
/// caminho do arquivo vinculado, id do documento e momento do vínculo.
/// </summary>
public sealed class ProjectBinding
{
    public string ModuleProjectId { get; set; } = string.Empty;

    /// <summary>Caminho absoluto do arquivo vinculado — âncora do vínculo.</summary>
    public string BoundPath { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    /// <summary>
    /// When it is never set, this holds default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset BoundAt { get; set; }

    /// <summary>Vínculo apenas local.</summary>
    public bool LocalOnly { get; set; }
}

/// <summary>
/// Regra de mapeamento: por papel e kind, casa por `Match` (ex.: `equals` para valor exato
/// ou `prefix` por início de nome) contra `Value`.
/// </summary>
public sealed class MappingRule
{
    public ElementRole Role { get; set; }

    /// <summary>owning-project, owned-project ou local-type.</summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Match and Value are free strings, and nothing here validates them against Kind or Role.
    /// </summary>
    public string Match { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// Mapeamento de extração por projeto: regras de seleção, se links entram, modo seleção,
/// unidade confirmada, parâmetro de área declarada, classificação e fase.
/// Sem regras → mapeamento vazio.
/// </summary>
public sealed class ExtractionMapping
{
    /// <summary>
    /// Rules starts as an empty list, so IsEmpty is true on a new instance.
    /// </summary>
    public List<MappingRule> Rules { get; set; } = new();
    public bool IncludeLinks { get; set; }
    public bool SelectionOnly { get; set; }

    /// <summary>Unidade confirmada, usada sem conversão.</summary>
    public string ConfirmedUnit { get; set; } = string.Empty;
    public string DeclaredAreaParameter { get; set; } = string.Empty;
    public string ClassificationParameter { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    /// <summary>
    /// Only Rules decides emptiness. A mapping with its unit, parameters or phase filled in but no
    /// rules still reports empty.
    /// </summary>
    public bool IsEmpty => Rules.Count == 0;
}

/// <summary>
/// Opções de mapeamento reais lidas do projeto aberto: opções por chave, parâmetros,
/// unidade do arquivo e fases reais. O modelo só escolhe entre o que está aqui.
/// </summary>
public sealed class MappingCandidates
{
    /// <summary>chave → opções (rótulo, nº de elementos).</summary>
    public Dictionary<string, List<(string Label, int Count)>> Options { get; set; } = new();
    /// <summary>
    /// Parameters and Phases are plain name lists, with no counts like those in Options.
    /// </summary>
    public List<string> Parameters { get; set; } = new();
    public List<string> Phases { get; set; } = new();
    public string FileUnit { get; set; } = string.Empty;
    public List<string> Notes { get; set; } = new();
}

/// <summary>Resultado de uma correção estruturada do mapeamento.</summary>
public sealed class CorrectionOutcome
{
    /// <summary>
    /// Applied starts false. Before and After start empty unless the code producing the outcome
    /// fills them.
    /// </summary>
    public bool Applied { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Before { get; set; } = string.Empty;
    public string After { get; set; } = string.Empty;
}

/// <summary>
/// Sugestão de mapeamento de extração. O retorno é só dado: nada é aplicado sozinho,
/// só sugere-com-justificativa.
/// </summary>
public sealed class MappingSuggestion
{
    /// <summary>Papel do elemento a que a sugestão se aplica.</summary>
    public ElementRole Role { get; set; }

    /// <summary>Tipo da sugestão (ex.: owning-project | owned-project | local-type).</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>Nome da escolha sugerida; pode vir vazio.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>"alta" | "media" | "baixa".</summary>
    public string Confidence { get; set; } = string.Empty;

    /// <summary>Justificativa ao usuário.</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>Origem da sugestão.</summary>
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Resultado da sugestão de mapeamento inteira: sugestões, aviso prático, número de itens
/// descartados e custo.
/// </summary>
public sealed class MappingSuggestResult
{
    /// <summary>
    /// Suggestions start as an empty list, so a result with no suggestions can still be enumerated.
    /// </summary>
    public List<MappingSuggestion> Suggestions { get; set; } = new();

    /// <summary>Aviso prático ao usuário.</summary>
    public string Notice { get; set; } = string.Empty;

    /// <summary>Quantidade de itens descartados.</summary>
    public int Discarded { get; set; }

    /// <summary>
    /// The cost is a whole number, and this type sets no unit or limit for it.
    /// </summary>
    public long ChargedCents { get; set; }
}
