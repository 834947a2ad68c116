/*
 * Form helpers for the zone field of the site data: the zone list state from a saved sigla, the
 * sigla of a chosen index, the São Paulo lot number (SQL: setor.quadra.lote-dígito, the fiscal
 * cadastre number, not a database query) taken from the typed text and normalized to
 * SSS.QQQ.LLLL-D, and the view of a server zone suggestion: catalog zones to pick, unrecognized
 * answers, alerts and the source text to fill in. Nothing here calls the server.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>Estado inicial da lista de zonas: índice escolhido (-1 = nenhum) e erro a mostrar.</summary>
public sealed record ZoneListState(int SelectedIndex, string Error);

/// <summary>Zona do catálogo sugerida, com o texto da linha.</summary>
public sealed record ZoneCandidate(ZoneInfo Zone, string Text);

/// <summary>O que a tela mostra de uma sugestão de zona.</summary>
public sealed record ZoneView(
    string Notice,
    string Message,
    IReadOnlyList<string> Unrecognized,
    IReadOnlyList<ZoneCandidate> Candidates,
    IReadOnlyList<string> Alerts,
    string SourceText,
    string? MapUrl);

/// <summary>Regras do campo de zona e do SQL do lote no formulário do imóvel.</summary>
public static class ZoneForm
{
    /// <summary>Mapa digital da Prefeitura de São Paulo.</summary>
    public const string MapUrl = "https://geosampa.prefeitura.sp.gov.br/";

    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly char[] ListSeparators = { ',', ';', '\n', '\r' };
    private static readonly Regex Parts = new(@"[\s./\-]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Índice da zona salva na lista; zona vazia não escolhe nada, e sigla fora do catálogo
    /// também não, mas vem com o aviso do catálogo (nunca escolhe por aproximação).
    /// </summary>
    public static ZoneListState ListState(string? zone, IReadOnlyList<ZoneInfo> zones)
    {
        if (string.IsNullOrWhiteSpace(zone)) return new ZoneListState(-1, string.Empty);
        var index = IndexOf(zones, zone);
        return index >= 0
            ? new ZoneListState(index, string.Empty)
            : new ZoneListState(-1, ZoneCatalog.UnknownMessage(zone));
    }

    /// <summary>Sigla da zona escolhida; vazia sem escolha.</summary>
    public static string SelectedSigla(int index, IReadOnlyList<ZoneInfo> zones)
        => index >= 0 && index < zones.Count ? zones[index].Sigla : string.Empty;

    /// <summary>Posição da sigla na lista (sem diferenciar maiúsculas); -1 quando não está.</summary>
    public static int IndexOf(IReadOnlyList<ZoneInfo> zones, string? sigla)
    {
        if (string.IsNullOrWhiteSpace(sigla)) return -1;
        for (var i = 0; i < zones.Count; i++)
            if (string.Equals(zones[i].Sigla, sigla.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>SQLs digitados no campo, na ordem (separados por vírgula, ponto e vírgula ou linha).</summary>
    private static List<string> Sqls(string? text)
        => (text ?? string.Empty).Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>Primeiro SQL digitado; null quando o campo está vazio.</summary>
    public static string? FirstSql(string? text) => Sqls(text).FirstOrDefault();

    /// <summary>
    /// SQL no formato SSS.QQQ.LLLL-D (setor, quadra, lote, dígito). Aceita os 11 dígitos juntos
    /// ou as quatro partes com pontos, hífens, barras ou espaços, completando zeros à esquerda;
    /// null quando o texto não é um SQL de lote.
    /// </summary>
    public static string? NormalizeSql(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return null;
        var parts = Parts.Split(sql.Trim()).Where(p => p.Length > 0).ToArray();
        if (parts.Any(p => !p.All(char.IsAsciiDigit))) return null;
        if (parts.Length == 1 && parts[0].Length == 11)
            parts = new[] { parts[0][..3], parts[0][3..6], parts[0][6..10], parts[0][10..] };
        if (parts.Length != 4) return null;
        int[] widths = { 3, 3, 4, 1 };
        for (var i = 0; i < 4; i++)
        {
            if (parts[i].Length > widths[i]) return null;
            parts[i] = parts[i].PadLeft(widths[i], '0');
        }
        return $"{parts[0]}.{parts[1]}.{parts[2]}-{parts[3]}";
    }

    /// <summary>
    /// Aviso quando o campo tem mais de um SQL: a sugestão usa só o primeiro lote. Vazio com
    /// um lote só.
    /// </summary>
    public static string MultiLotNotice(string? sqlText, string normalized)
    {
        var count = Sqls(sqlText).Count;
        return count > 1
            ? $"O campo tem {count} SQLs: a sugestão usa só o primeiro lote ({normalized}). " +
              "Confira a zona dos demais lotes na certidão de zoneamento."
            : string.Empty;
    }

    /// <summary>
    /// Sugestão do servidor como a tela mostra: zonas do catálogo para escolher, respostas fora
    /// do catálogo à parte (nunca viram escolha), alertas das zonas sem parâmetros no Quadro 3 e
    /// o texto de fonte a preencher.
    /// </summary>
    public static ZoneView View(ZoneSuggestionInfo suggestion)
    {
        var candidates = new List<ZoneCandidate>();
        var unrecognized = new List<string>();
        var alerts = new List<string>();
        foreach (var raw in suggestion.Zones.Where(z => !string.IsNullOrWhiteSpace(z)).Select(z => z.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var zone = ZoneCatalog.Find(raw);
            if (zone is null)
            {
                unrecognized.Add($"A consulta devolveu \"{raw}\", que não está na lista da LPUOS vigente: " +
                                 "confira no mapa digital e na certidão de zoneamento.");
                continue;
            }
            candidates.Add(new ZoneCandidate(zone, $"{zone.Label} ({zone.Group})"));
            if (!zone.InQuadro3)
                alerts.Add($"{zone.Sigla}: os parâmetros desta zona não estão no Quadro 3 da LPUOS; " +
                           "as verificações que dependem dela ficam inconclusivas.");
        }
        if (candidates.Count > 1)
            alerts.Insert(0, "Mais de uma zona incide no lote: escolha a que vale para a edificação, " +
                             "conforme a certidão de zoneamento.");

        var sql = NormalizeSql(suggestion.Sql) ?? suggestion.Sql;
        var notice = candidates.Count + unrecognized.Count == 0
            ? "Nenhuma zona encontrada para o SQL " + sql + "."
            : "Sugestão pelo SQL " + sql + " a partir do mapa digital da Prefeitura: confira na certidão " +
              "de zoneamento antes de confirmar.";
        var source = "Sugestão pelo SQL " + sql + " (mapa digital da Prefeitura) em "
                     + DateTime.Now.ToString("dd/MM/yyyy", Br) + "; conferir na certidão de zoneamento";
        return new ZoneView(notice, suggestion.Message, unrecognized, candidates, alerts, source, MapUrl);
    }

    /// <summary>Só abre páginas HTTPS da Prefeitura de São Paulo.</summary>
    public static bool CanOpenMap(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && (uri.Host.Equals("prefeitura.sp.gov.br", StringComparison.OrdinalIgnoreCase)
               || uri.Host.EndsWith(".prefeitura.sp.gov.br", StringComparison.OrdinalIgnoreCase));
}
