/*
 * Tests the spreadsheet reader by building small .xlsx packages in memory and checking the exact
 * text it returns, the decoding it applies to CSV bytes, and the errors it raises for input that
 * is not a workbook. Zip writes each part as UTF-8 with no prefix, so the reader sees the XML
 * exactly as given.
 */
using System.IO.Compression;
using System.Text;
using BradaRa.Agent;
using Xunit;

namespace BradaRa.Tests.Agent;

public class SpreadsheetReaderTests
{
    private const string Ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";

    /// <summary>
    /// Each part is written and closed before the next, because a ZipArchive in Create mode lets
    /// only one entry stream be open at a time. The bytes are taken only after the archive is
    /// disposed, once its central directory has been written.
    /// </summary>
    private static byte[] Zip(params (string Path, string Xml)[] parts)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (path, xml) in parts)
            {
                using var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
                w.Write(xml);
            }
        return ms.ToArray();
    }

    [Fact]
    public void Xlsx_sheets_become_tab_separated_text_with_shared_strings_dates_and_booleans()
    {
        // Sheet1 is reached by a relative relationship target and sheet2 by an absolute one.
        // Shared string 1 joins its runs into "Rua A" and leaves out the rPh text. Index 9 has no
        // entry, so row 3 yields nothing and the sheet counts 2 rows across columns A to D.
        var xlsx = Zip(
            ("xl/workbook.xml", $"""<workbook {Ns} xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Dados" r:id="rId1"/><sheet name="Extra" state="hidden" r:id="rId2"/></sheets></workbook>"""),
            ("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Target="/xl/worksheets/sheet2.xml"/></Relationships>"""),
            ("xl/sharedStrings.xml", $"""<sst {Ns}><si><t>Nome</t></si><si><r><t>Rua </t></r><r><t>A</t></r><rPh><t>x</t></rPh></si></sst>"""),
            ("xl/styles.xml", $"""<styleSheet {Ns}><cellXfs><xf numFmtId="0"/><xf numFmtId="14"/></cellXfs></styleSheet>"""),
            ("xl/worksheets/sheet1.xml", $"""
                <worksheet {Ns}><sheetData>
                <row r="1"><c r="A1" t="s"><v>0</v></c><c r="C1" t="inlineStr"><is><t>Valor</t></is></c></row>
                <row r="2"><c r="A2"><v>1234.5</v></c><c r="B2" s="1"><v>45292</v></c><c r="C2" t="b"><v>1</v></c><c r="D2" t="s"><v>1</v></c></row>
                <row r="3"><c r="A3" t="s"><v>9</v></c></row>
                </sheetData></worksheet>
                """),
            ("xl/worksheets/sheet2.xml", $"""<worksheet {Ns}><sheetData><row r="1"><c r="B1"><v>7</v></c></row></sheetData></worksheet>"""));

        // B1 is empty, which gives the double tab. 45292 with style 1 (numFmtId 14) comes out as
        // an ISO date, and t="b" with value 1 comes out as "verdadeiro". The hidden sheet is
        // flagged "(oculta)", and its lone B1 value follows one tab.
        Assert.Equal(
            "Planilha \"Dados\": 2 linha(s) x 4 coluna(s), separadas por tabulação\n" +
            "Nome\t\tValor\n" +
            "1234.5\t2024-01-01\tverdadeiro\tRua A\n\n" +
            "Planilha \"Extra\" (oculta): 1 linha(s) x 2 coluna(s), separadas por tabulação\n" +
            "\t7",
            SpreadsheetReader.XlsxToText(xlsx));
    }

    [Fact]
    public void Csv_bytes_decode_by_bom_or_fall_back_to_latin1()
    {
        // The text holds "ç" and "ã", so the last case, which has no prefix, only round-trips if
        // its bytes are read as Latin-1 rather than UTF-8.
        const string csv = "Nome;Preço\r\nPão;3,50";

        Assert.Equal(csv, SpreadsheetReader.DecodeText([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(csv)]));
        Assert.Equal(csv, SpreadsheetReader.DecodeText([0xFF, 0xFE, .. Encoding.Unicode.GetBytes(csv)]));
        Assert.Equal(csv, SpreadsheetReader.DecodeText(Encoding.Latin1.GetBytes(csv)));
    }

    [Fact]
    public void Bad_xlsx_is_rejected()
    {
        // Plain text bytes are not a zip package. The second case is a valid zip that lacks the
        // workbook part, and its error message names that part.
        Assert.Throws<InvalidDataException>(() => SpreadsheetReader.XlsxToText(Encoding.UTF8.GetBytes("Nome;Preço")));
        var noWorkbook = Assert.Throws<InvalidDataException>(() => SpreadsheetReader.XlsxToText(Zip(("xl/styles.xml", $"<styleSheet {Ns}/>"))));
        Assert.Contains("workbook.xml ausente", noWorkbook.Message);
    }
}
