/*
 * Turns spreadsheet and text bytes into plain text the model can read, with every path capped by
 * Limit. For .xlsx, XlsxToText opens the bytes as a zip and reads the shared-string table and the
 * date-style set once, then resolves each sheet through the workbook relationships. Each sheet is
 * flattened by ReadRows, which places cells with ColumnIndex and renders them with CellText.
 * DecodeText handles raw text such as CSV by picking an encoding from the BOM or from strict UTF-8
 * validity. The two entry points share only the constants and Limit.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace BradaRa.Agent;

/// <summary>
/// Converte os formatos que não são texto puro (.xlsx e .csv) em texto que o modelo lê bem.
/// .xlsx é um zip de XMLs (planilhas + strings compartilhadas + estilos), sem dependências
/// externas. Saída: uma seção por planilha, cada célula separada por tabulação.
/// </summary>
public static class SpreadsheetReader
{
    /// <summary>
    /// Main qualifies workbook, sheet, shared-string and style elements. Rel qualifies the r:id
    /// attribute on each sheet entry. PackageRel qualifies the Relationship elements in the
    /// workbook .rels part. A lookup with the wrong namespace finds nothing rather than throwing.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Limite de linhas por planilha antes de truncar.</summary>
    public const int MaxRowsPerSheet = 2000;

    /// <summary>Limite do texto final antes de truncar.</summary>
    public const int MaxChars = 150_000;

    public static string XlsxToText(byte[] data)
    {
        // The archive reads from a read-only stream over the caller's array. Shared strings and
        // date styles are loaded once here and passed to every sheet.
        using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);
        var shared = ReadSharedStrings(zip);
        var dateStyles = ReadDateStyles(zip);
        var workbook = Load(zip, "xl/workbook.xml")
                       ?? throw new InvalidDataException("Arquivo .xlsx inválido (workbook.xml ausente).");
        // Relacionamentos do workbook: r:id da planilha → caminho do XML dela.
        var rels = Load(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(PackageRel + "Relationship")
            ?? Enumerable.Empty<XElement>();
        // Maps each relationship Id to its Target, so a sheet's r:id can be resolved to the path
        // of its XML part.
        var targets = rels.ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!);

        var sb = new StringBuilder();
        // Sheets come out in workbook order. A sheet with no r:id, no matching relationship, or no
        // part in the zip is skipped without a message.
        foreach (var sheet in workbook.Root!.Element(Main + "sheets")?.Elements(Main + "sheet")
                              ?? Enumerable.Empty<XElement>())
        {
            var name = (string?)sheet.Attribute("name") ?? "Planilha";
            var rid = (string?)sheet.Attribute(Rel + "id");
            if (rid is null || !targets.TryGetValue(rid, out var target)) continue;
            // Targets are relative to the xl folder unless they start with '/'. For example,
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
            // "/xl/worksheets/sheet1.xml" loses its leading slash.
            var path = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
            var sheetXml = Load(zip, path);
            if (sheetXml is null) continue;

            var rows = ReadRows(sheetXml, shared, dateStyles);
            // The column count is the longest row after trailing empties are trimmed. It covers
            // all rows, including those later omitted by MaxRowsPerSheet.
            var cols = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
            var hidden = (string?)sheet.Attribute("state") is "hidden" or "veryHidden";
            sb.Append($"Planilha \"{name}\"{(hidden ? " (oculta)" : string.Empty)}: " +
                      $"{rows.Count} linha(s) x {cols} coluna(s), separadas por tabulação\n");
            foreach (var row in rows.Take(MaxRowsPerSheet))
                sb.Append(string.Join("\t", row)).Append('\n');
            // With 2,500 rows, the first 2,000 are printed, followed by "... (500 linhas
            // omitidas)".
            if (rows.Count > MaxRowsPerSheet)
                sb.Append($"... ({rows.Count - MaxRowsPerSheet} linhas omitidas)\n");
            sb.Append('\n');
            // The check runs after a whole sheet is appended, so the builder can exceed MaxChars
            // by one sheet. Any remaining sheets are dropped, and Limit cuts the excess.
            if (sb.Length > MaxChars) break;
        }
        // TrimEnd removes the blank separator line after the last sheet before the cap is applied.
        return Limit(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Decodifica bytes de texto: BOM UTF-8/UTF-16 quando houver, senão tenta UTF-8 estrito e,
    /// se falhar, Latin-1 (que nunca falha) — CSVs exportados do Excel brasileiro vêm em ANSI.
    /// </summary>
    public static string DecodeText(byte[] data)
    {
        string text;
        // FF FE selects UTF-16 little-endian, and FE FF selects big-endian. Decoding starts at
        // offset 2 so the BOM never reaches the text.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            text = Encoding.Unicode.GetString(data, 2, data.Length - 2);
        else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            text = Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        else
        {
            // A UTF-8 BOM is skipped by starting at offset 3. Without a BOM, the whole array is
            // tried as UTF-8.
            var skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            try
            {
                // throwOnInvalidBytes makes a malformed sequence throw instead of yielding
                // replacement characters. That exception is what routes the bytes to Latin-1.
                text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                    .GetString(data, skip, data.Length - skip);
            }
            catch (DecoderFallbackException)
            {
                // Latin-1 maps each byte to one character, so this decode cannot fail. It decodes
                // from byte 0.
                text = Encoding.Latin1.GetString(data);
            }
        }
        return Limit(text);
    }

    /// <summary>
    /// With 150,010 characters, the first 150,000 are kept and a note reporting 10 omitted is
    /// appended. The note makes the result slightly longer than MaxChars.
    /// </summary>
    private static string Limit(string text) => text.Length <= MaxChars
        ? text
        : text[..MaxChars] + $"\n... (conteúdo truncado: {text.Length - MaxChars} caracteres omitidos)";

    private static XDocument? Load(ZipArchive zip, string path)
    {
        // The exact name is tried first, then a case-insensitive scan of all entries, so a part
        // stored with different letter case is still found.
        var entry = zip.GetEntry(path) ?? zip.Entries.FirstOrDefault(
            e => string.Equals(e.FullName, path, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;
        using var stream = entry.Open();
        // Null is returned only for a missing entry. Malformed XML throws from XDocument.Load and
        // propagates to the caller.
        return XDocument.Load(stream);
    }

    /// <summary>Tabela de strings compartilhadas — texto rico pode ser várias runs (t), todas.</summary>
    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var doc = Load(zip, "xl/sharedStrings.xml");
        if (doc?.Root is null) return new List<string>();
        // The list position of each si is the index that cells of type "s" refer to. Rich-text
        // runs within one si are joined in document order.
        return doc.Root.Elements(Main + "si")
            .Select(si => string.Concat(si.Descendants(Main + "t")
                .Where(t => t.Parent?.Name != (Main + "rPh"))  // rPh = furigana: não é o texto da célula
                .Select(t => t.Value)))
            .ToList();
    }

    /// <summary>
    /// Índices (no cellXfs de styles.xml) das células de formato de data. Sem essa leitura o s="N"
    /// da célula era ignorado e data saía como serial cru (45987).
    /// </summary>
    private static HashSet<int> ReadDateStyles(ZipArchive zip)
    {
        var dates = new HashSet<int>();
        var doc = Load(zip, "xl/styles.xml");
        if (doc?.Root is null) return dates;

        // Maps a custom numFmtId to its formatCode. A missing formatCode becomes empty, which
        // IsDateFormat never reports as a date.
        var custom = new Dictionary<int, string>();
        foreach (var numFmt in doc.Root.Element(Main + "numFmts")?.Elements(Main + "numFmt")
                               ?? Enumerable.Empty<XElement>())
        {
            if (int.TryParse((string?)numFmt.Attribute("numFmtId"), out var id))
                custom[id] = (string?)numFmt.Attribute("formatCode") ?? string.Empty;
        }

        // The index counts every xf, including those without a parsable numFmtId. This keeps it
        // aligned with a cell's s attribute, which is a zero-based position in cellXfs.
        var index = 0;
        foreach (var xf in doc.Root.Element(Main + "cellXfs")?.Elements(Main + "xf") ?? Enumerable.Empty<XElement>())
        {
            if (int.TryParse((string?)xf.Attribute("numFmtId"), out var id) && IsDateFormat(id, custom))
                dates.Add(index);
            index++;
        }
        return dates;
    }

    /// <summary>
    /// Built-ins 14–22 e 45–47 são datas/hora por definição; os demais dependem do padrão —
    /// literais entre aspas e trechos entre colchetes são ignorados.
    /// </summary>
    private static bool IsDateFormat(int id, Dictionary<int, string> custom)
    {
        // Built-in ids in these ranges count as dates regardless of numFmts. Any other id without
        // a custom entry is not a date.
        if (id is (>= 14 and <= 22) or (>= 45 and <= 47)) return true;
        if (!custom.TryGetValue(id, out var pattern)) return false;
        var sb = new StringBuilder();
        var quoted = false;
        var bracketed = false;
        // The pattern is lowercased, quoted literals and bracketed sections are dropped, and the
        // rest is kept. For example, "[$-416]dd/mm/yyyy" reduces to "dd/mm/yyyy", while "0.00\"
        // d\"" reduces to "0.00" and is rejected.
        foreach (var ch in pattern.ToLowerInvariant())
        {
            if (ch == '"') { quoted = !quoted; continue; }
            if (ch == '[') bracketed = true;
            else if (ch == ']') bracketed = false;
            else if (!quoted && !bracketed) sb.Append(ch);
        }
        var p = sb.ToString();
        // d/m/h soltos batem por acaso em outros formatos — exigimos algo mais.
        return p.Contains("yy") || p.Contains("dd") || p.Contains("d/") || p.Contains("/d")
            || p.Contains("mmm") || p.Contains("h:mm");
    }

    /// <returns>Linhas com células densas (o sheetData pode ter buracos: pula índices).</returns>
    private static List<List<string>> ReadRows(XDocument sheet, List<string> shared, HashSet<int> dateStyles)
    {
        // Rows whose cells are all empty are dropped, and gaps between row numbers are not filled.
        // Output line positions can therefore differ from sheet row numbers.
        var rows = new List<List<string>>();
        var sheetData = sheet.Root?.Element(Main + "sheetData");
        if (sheetData is null) return rows;

        foreach (var row in sheetData.Elements(Main + "row"))
        {
            var cells = new List<string>();
            var next = 0;
            foreach (var c in row.Elements(Main + "c"))
            {
                // Columns are zero-based. With cells A1 and then C1, C gives 2, so one empty
                // string is padded at index 1 before the value.
                var col = ColumnIndex((string?)c.Attribute("r")) ?? next; // sem r: próxima coluna livre
                while (cells.Count < col) cells.Add(string.Empty);        // hole = célula vazia
                cells.Add(CellText(c, shared, dateStyles));
                next = col + 1;
            }
            // Colunas vazias à direita não viram linha de 30 tabs no modelo.
            while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
            if (cells.Count > 0) rows.Add(cells);
        }
        return rows;
    }

    private static string CellText(XElement c, List<string> shared, HashSet<int> dateStyles)
    {
        // With no t attribute, the cell is treated as numeric ("n").
        var type = (string?)c.Attribute("t") ?? "n";
        var value = c.Element(Main + "v")?.Value;
        string text;
        switch (type)
        {
            case "s":
                // A non-numeric or out-of-range shared index yields an empty string rather than an
                // exception.
                text = int.TryParse(value, out var idx) && idx >= 0 && idx < shared.Count
                    ? shared[idx] : string.Empty;
                break;
            case "inlineStr":
                text = c.Element(Main + "is") is { } inline
                    ? string.Concat(inline.Descendants(Main + "t").Select(t => t.Value)) : string.Empty;
                break;
            case "b":
                // Any value other than "1", including a missing v, renders as "falso".
                text = value == "1" ? "verdadeiro" : "falso";
                break;
            case "str": // fórmula de texto — v é o cache
            case "e":   // erro com cache textual (#DIV/0!...)
                text = value ?? string.Empty;
                break;
            default: // n / array / dataTable
                // The number is kept exactly as written in the XML (for example "1234.5"), with no
                // culture formatting.
                text = value ?? string.Empty;
                // Serial de data vira data legível; sem estilo de data fica o número.
                if (text.Length > 0 && int.TryParse((string?)c.Attribute("s"), out var styleIdx)
                    && dateStyles.Contains(styleIdx)
                    && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
                {
                    try
                    {
                        // For example, serial 2.0 renders as "1900-01-01", and 1.5 renders as
                        // "1899-12-31 12:00". The "HH:mm" format drops seconds rather than
                        // rounding them.
                        var dt = DateTime.FromOADate(serial);
                        // Hora com segundo é ruído; minuto basta.
                        text = dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("yyyy-MM-dd")
                            : dt.ToString("yyyy-MM-dd HH:mm");
                    }
                    catch (ArgumentException) { /* fora da faixa de DateTime: deixa o serial */ }
                }
                break;
        }
        // Tab/newline dentro da célula quebraria o grid que o modelo tenta reconstruir.
        return text.Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
    }

    /// <summary>Número máximo de colunas de uma planilha .xlsx (última coluna: XFD).</summary>
    private const int MaxColumns = 16_384;

    /// <summary>
    /// Coluna da referência ("B12" → 1, "AA5" → 26); null se não parecer referência
    /// ou se passar da última coluna do formato.
    /// </summary>
    private static int? ColumnIndex(string? reference)
    {
        // "AA5" gives A=1, then 1*26+1=27; '5' stops the loop and 26 is returned. "XFD" reaches
        // 16384 and returns 16383, "XFE" exceeds MaxColumns and returns null, and "5A" has no
        // leading letters and returns null.
        if (string.IsNullOrEmpty(reference)) return null;
        var col = 0;
        var letters = 0;
        foreach (var ch in reference)
        {
            if (ch is >= 'A' and <= 'Z') col = col * 26 + (ch - 'A' + 1);
            else if (ch is >= 'a' and <= 'z') col = col * 26 + (ch - 'a' + 1);
            else break;
            if (col > MaxColumns) return null;
            letters++;
        }
        return letters == 0 ? null : col - 1;
    }
}
