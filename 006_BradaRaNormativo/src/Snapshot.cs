using BradaRa.Normativo.Geometria;

namespace BradaRa.Normativo;

/// <summary>Papel de um elemento lido do projeto no cálculo normativo.</summary>
public enum ElementRole
{
    AreaDeclarada,
    Terreno,
    Projecao,
    AreaComputavel,
    AreaNaoComputavel,
    Permeavel,
    DivisaFrente,
    DivisaLateral,
    DivisaFundos,
    PontoMaisAlto,
}

/// <summary>Procedência de um valor.</summary>
public enum ValueOrigin
{
    Ausente,
    Medido,
    Declarado,
    Confirmado,
    Inferido,
}

/// <summary>Peso de uma lacuna de dados: bloqueia a família, pede atenção ou só registra.</summary>
public enum GapSeverity
{
    Bloqueante,
    Aviso,
    Ressalva,
}

/// <summary>Lacuna encontrada na leitura do projeto.</summary>
public sealed class DataGap
{
    public string Code { get; set; } = string.Empty;
    public GapSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
    public ElementRole? Role { get; set; }
    public List<string> ElementIds { get; set; } = [];
    public Dictionary<string, string> Data { get; set; } = new(StringComparer.Ordinal);
}

public sealed class SnapshotLevel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double ElevationM { get; set; }
}

/// <summary>Elemento classificado do projeto, em metros, planta XY.</summary>
public sealed class SnapshotElement
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? Name { get; set; }
    public ElementRole Role { get; set; }
    public ValueOrigin RoleOrigin { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? Level { get; set; }
    public double? HostAreaM2 { get; set; }
    public double? ElevationM { get; set; }
    public bool FromLink { get; set; }
    public List<Polygon2> Polygons { get; set; } = [];
    public List<List<Point2>> Lines { get; set; } = [];
    public Dictionary<string, string> Properties { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Leitura do projeto feita pelo programa hospedeiro, fixada por hash.</summary>
public sealed class ModelSnapshot
{
    public string HostApp { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string HostRevision { get; set; } = string.Empty;
    public string SourceUnit { get; set; } = string.Empty;
    public double SourceUnitToMeters { get; set; } = 1.0;
    public ValueOrigin UnitOrigin { get; set; }
    public string CoordinateSystem { get; set; } = string.Empty;
    public string? Phase { get; set; }
    public DateTimeOffset ExtractedAt { get; set; }
    public List<SnapshotLevel> Levels { get; set; } = [];
    public List<SnapshotElement> Elements { get; set; } = [];
    public List<DataGap> Gaps { get; set; } = [];
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>Hash do conteúdo lido: o próprio hash e a hora da leitura não entram.</summary>
    public string ComputeHash()
    {
        var (hash, at) = (ContentHash, ExtractedAt);
        ContentHash = string.Empty; ExtractedAt = default;
        try { return NormativeJson.Hash(this); }
        finally { (ContentHash, ExtractedAt) = (hash, at); }
    }

    /// <summary>Fixa o hash do conteúdo atual.</summary>
    public ModelSnapshot Seal()
    {
        ContentHash = ComputeHash();
        return this;
    }
}
