using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.FreeTools;
using BradaRa.Agent.History;
using BradaRa.StubServer;
using Xunit;
using Stub = BradaRa.StubServer.StubServer;

namespace BradaRa.Tests.Agent;

public sealed class AgentCoreJobsTests
{
    private static readonly FreeProject Project = new("k1", "Casa");
    private static readonly DateTimeOffset Now = new(2026, 12, 25, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task The_credits_statement_is_read_from_the_account_server()
    {
        var server = Stub.Start();
        try
        {
            var api = new CreditsApi(new AccountClient(server.BaseUrl()), () => "t");
            var statement = await api.GetCreditsAsync(default);
            Assert.Equal(0, statement.BalanceCents);
            Assert.Empty(statement.Lots);

            var refused = await Assert.ThrowsAsync<AccountException>(
                () => new CreditsApi(new AccountClient(server.BaseUrl()), () => "").GetCreditsAsync(default));
            Assert.True(refused.NeedsLogin);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public void The_room_check_reports_open_and_repeated_rooms_and_exports_them()
    {
        var rooms = new[]
        {
            RoomCheck.Fact("1", "Sala", "101", "Térreo", 0, 20, true),
            RoomCheck.Fact("2", "Quarto", "101", "Térreo", 0, 0, true),
            RoomCheck.Fact("3", "Cozinha", "102", "Térreo", 0, 12, true),
        };

        var report = RoomCheck.Build(Project, rooms, Now);

        Assert.Contains(report.Items, i => i.Code == "nao-fechados" && i.Level == ItemLevel.Problem);
        Assert.Contains(report.Items, i => i.Code == "numero-repetido");
        string csv = ReportExport.Csv(report);
        Assert.Contains("Quarto", csv);
        Assert.Contains("Casa", ReportExport.Html(report));
    }

    [Fact]
    public void The_cleanup_plan_offers_what_the_health_report_found_and_refuses_the_rest()
    {
        var plan = CleanupPlan.FromHealth(FreeHostKind.Revit, Project, 7,
            """{"unused":{"total":5,"by_kind":{"Famílias":5}},"rooms":{"unplaced":0}}""", Now);

        var candidate = Assert.Single(plan.Candidates);
        Assert.Equal("purge_unused", candidate.Action);
        Assert.Equal(["purge_unused"], plan.Approve(["purge_unused"]));
        Assert.Throws<FreeToolsException>(() => plan.Approve(["delete_unplaced_rooms"]));
        Assert.Throws<FreeToolsException>(() => plan.Approve([]));
        Assert.Throws<FreeToolsException>(() => CleanupPlan.EnsureUnchanged(FreeHostKind.Revit, 8, 7));
    }

    [Fact]
    public void The_summary_lists_levels_bottom_up()
    {
        var report = SummaryBuilder.Build(FreeHostKind.Revit, Project,
            """{"document":{"title":"Casa"},"levels":[{"name":"Cobertura","elevation_m":6},{"name":"Térreo","elevation_m":0}]}""",
            [], Now);

        var levels = report.Tables.Single(t => t.Title == "Pavimentos");
        Assert.Equal(["Térreo", "Cobertura"], levels.Rows.Select(r => r[0]));
        Assert.ThrowsAny<JsonException>(() => SummaryBuilder.Build(FreeHostKind.Revit, Project, "{", [], Now));
    }

    [Fact]
    public void The_history_is_kept_encrypted_and_grouped_by_request()
    {
        string folder = Path.Combine(Path.GetTempPath(), "bradara-hist-" + Guid.NewGuid().ToString("N"));
        var store = new HistoryStore(folder, new XorProtector(7));
        store.Append(new HistoryEvent { Session = "s", Type = "session", Time = Now });
        store.Append(new HistoryEvent { Session = "s", Type = "user", RequestId = "r", Text = "criar paredes", Time = Now });
        store.Append(new HistoryEvent { Session = "s", Type = "assistant", RequestId = "r", Text = "feito", Time = Now });

        Assert.DoesNotContain("criar paredes", Encoding.UTF8.GetString(File.ReadAllBytes(store.FilePath)));
        var request = HistoryReport.Sessions(store.Load()).Single().Requests.Single();
        Assert.Equal("criar paredes", request.UserText);
        Assert.Contains("criar paredes", HistoryReport.ToHtml("Casa", store.Load(), "Produto"));

        Assert.Empty(new HistoryStore(folder, new XorProtector(9)).Load());
        store.Delete();
        Assert.Empty(store.Load());
    }

    [Fact]
    public void Paid_answers_are_found_again_by_their_request_key()
    {
        string folder = Path.Combine(Path.GetTempPath(), "bradara-ans-" + Guid.NewGuid().ToString("N"));
        var answers = new PaidAnswerStore(folder, new XorProtector(3));
        string key = RequestKey.For("Verificar os cômodos do projeto?", "alto", "fp", []);
        answers.Add(new SavedAnswer { Key = key, Question = "q", Answers = ["resposta"] });

        Assert.Equal("resposta", answers.Find(RequestKey.For("verificar  os cômodos do projeto", "alto", "fp", []))!.Answers[0]);
        Assert.Null(answers.Find(RequestKey.For("Verificar os cômodos do projeto?", "leve", "fp", [])));
    }

    [Fact]
    public void Spreadsheets_are_read_as_text_from_xlsx_and_csv()
    {
        string text = SpreadsheetReader.XlsxToText(Xlsx(("Ambiente", "Área"), ("Sala", "20")));
        Assert.Contains("Sala", text);
        Assert.Contains("Área", text);

        Assert.Equal("a;b\nc;d", SpreadsheetReader.DecodeText([0xEF, 0xBB, 0xBF, .. "a;b\nc;d"u8]).Replace("\r", ""));
        Assert.Throws<InvalidDataException>(() => SpreadsheetReader.XlsxToText([1, 2, 3]));
    }

    private static byte[] Xlsx(params (string A, string B)[] rows)
    {
        var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Part(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(xml);
            }
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            Part("xl/workbook.xml", $"""<workbook xmlns="{main}" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Quadro" sheetId="1" r:id="rId1"/></sheets></workbook>""");
            Part("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Target="worksheets/sheet1.xml"/></Relationships>""");
            var data = string.Concat(rows.Select((r, i) =>
                $"""<row r="{i + 1}"><c r="A{i + 1}" t="inlineStr"><is><t>{r.A}</t></is></c><c r="B{i + 1}" t="inlineStr"><is><t>{r.B}</t></is></c></row>"""));
            Part("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="{main}"><sheetData>{data}</sheetData></worksheet>""");
        }
        return output.ToArray();
    }

    private sealed class XorProtector(byte key) : IDataProtector
    {
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ key)).ToArray();
        public byte[] Unprotect(byte[] cipher) => Protect(cipher);
    }
}
