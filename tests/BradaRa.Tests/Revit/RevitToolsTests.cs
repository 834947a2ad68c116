/*
 * Runs the Revit core's tools against an in-process model created in the constructor, through the
 * same RevitToolHost the agent uses, with approval set to automatic. The dispatcher, change
 * tracker and project reference are shared by the host, the undo service, the free tools host and
 * the normative host, so what one tool creates the others see. Tests cover building and undoing a
 * model through a tracked request, the no-AI diagnose and clean cycle, an assistant turn and an
 * image edit against the StubServer, and a normative extraction checked by the engine.
 */
extern alias revit;

using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using BradaRa.Agent;
using BradaRa.Agent.FreeTools;
using BradaRa.Agent.Normativo;
using BradaRa.Normativo;
using BradaRa.Tests.Normativo;
using revit::BradaRa.Normativo.Revit;
using BradaRa.StubServer;
using revit::BradaRa.Infrastructure;
using revit::BradaRa.Tools;
using Xunit;
using Stub = BradaRa.StubServer.StubServer;

namespace BradaRa.Tests.Revit;

/// <summary>The Revit core's tools, free tools and undo on the stand-in model (no WPF in the path).</summary>
public sealed class RevitToolsTests
{
    /// <summary>
    /// Revit's internal lengths are in feet, where 1 ft = 0.3048 m.
    /// </summary>
    private static double Ft(double meters) => meters / 0.3048;

    private readonly Document _doc;
    private readonly RevitDispatcher _dispatcher = new();
    private readonly ChangeTracker _tracker = new();
    private readonly ProjectRef _project;
    private readonly RevitToolHost _host;

    /// <summary>
    /// xUnit builds a fresh instance per test, so each test gets its own document holding the wall,
    /// floor, plan view and beam types that the tools look up by name.
    /// </summary>
    public RevitToolsTests()
    {
        var app = new Application();
        _doc = app.CreateDocument("Casa", "");
        new WallType(_doc, "Genérica 20cm", Ft(0.2));
        new FloorType(_doc, "Laje 15", Ft(0.15));
        new ViewFamilyType(_doc, "Planta", ViewFamily.FloorPlan);
        var beams = new Family(_doc, "Viga", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveDrivenStructural);
        new FamilySymbol(beams, "20x40");
        var uiapp = new UIApplication(app);
        // The dispatcher is initialized and the tracker attached before the document is activated
        // and the project reference is taken from it.
        _dispatcher.Initialize();
        _tracker.Attach(new UIControlledApplication(uiapp));
        uiapp.Activate(_doc);
        _project = ProjectRef.From(_doc);
        var settings = new PluginSettings { ApprovalMode = ApprovalMode.Automatic };
        // The settings lambda returns the same object on every call.
        _host = new RevitToolHost(_dispatcher, () => settings, _tracker, _project);
    }

    /// <summary>
    /// Tool errors come back as an outcome with IsError set, not as exceptions.
    /// </summary>
    private async Task<ToolOutcome> Run(string tool, string json) =>
        await _host.ExecuteAsync(tool, JsonDocument.Parse(json).RootElement, CancellationToken.None);

    private async Task Ok(string tool, string json)
    {
        var outcome = await Run(tool, json);
        // The outcome content goes into the failure message so that a broken tool shows why it
        // failed.
        Assert.False(outcome.IsError, tool + ": " + outcome.Content);
    }

    private int Count<T>() where T : Element => new FilteredElementCollector(_doc).OfClass(typeof(T)).GetElementCount();

    [Fact]
    public async Task The_tools_build_query_change_and_undo_the_model()
    {
        var request = new RequestChanges(_project.Key, _project.Title);
        // Set before any tool runs so the tracker records their changes under this request, which
        // the undo at the end reverts.
        _tracker.ActiveRequest = request;

        await Ok("create_levels", """{"levels":[{"name":"Térreo","elevation_m":0},{"name":"Cobertura","elevation_m":3}]}""");
        // A closed four-point polyline gives four walls.
        await Ok("create_walls", """{"polyline":[[0,0],[5,0],[5,4],[0,4]],"closed":true,"level":"Térreo","height_m":3}""");
        await Ok("create_floor", """{"boundary":[[0,0],[5,0],[5,4],[0,4]],"level":"Térreo"}""");
        await Ok("create_rooms", """{"level":"Térreo","all_enclosed":true}""");
        await Ok("create_beams", """{"beam_type":"20x40","level":"Cobertura","beams":[{"start":[0,0],"end":[5,0]}]}""");
        Assert.Equal(4, Count<Wall>());
        Assert.Equal(1, Count<Floor>());
        var room = Assert.Single(new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>());
        // Area is in square feet; multiplying by 0.3048² gives the 5 × 4 = 20 m² room.
        Assert.Equal(20, room.Area * 0.3048 * 0.3048, 1);
        // A second create_rooms call on the same level must still succeed.
        await Ok("create_rooms", """{"level":"Térreo","all_enclosed":true}""");

        var walls = await Run("query_elements", """{"category":"walls","level":"Térreo"}""");
        // Spaces are removed so the check does not depend on JSON formatting.
        Assert.Contains("\"total\":4", walls.Content.Replace(" ", ""));
        var wall = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).First();
        await Ok("set_parameters", $$"""{"changes":[{"element_id":{{wall.Id.Value}},"parameter":"Mark","value":"W1"}]}""");
        Assert.Equal("W1", wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        await Ok("create_sheet", """{"name":"Plantas","number":"A-01","views":[]}""");
        Assert.Contains("A-01", (await Run("list_views", "{}")).Content);
        await Ok("analyze_model_health", "{}");
        // Mezanino was never created, so the tool reports an error.
        Assert.True((await Run("create_walls", """{"walls":[{"start":[0,0],"end":[1,0]}],"level":"Mezanino"}""")).IsError);

        // A null return should come with every wall and floor created under the request being
        // gone.
        string? undone = await new UndoService(_dispatcher, _tracker).UndoAsync(request, CancellationToken.None);
        Assert.Null(undone);
        Assert.Equal(0, Count<Wall>());
        Assert.Equal(0, Count<Floor>());
    }

    [Fact]
    public async Task The_free_tools_diagnose_summarize_and_clean_without_ai()
    {
        await Run("create_levels", """{"levels":[{"name":"Térreo","elevation_m":0}]}""");
        IFreeToolsHost free = new RevitFreeToolsHost(_dispatcher, _tracker);

        Assert.Contains("Térreo", await free.SummaryAsync(_project.Key, CancellationToken.None));
        var plan = CleanupPlan.FromHealth(FreeHostKind.Revit, new FreeProject(_project.Key, _project.Title),
            await free.RevisionAsync(_project.Key, CancellationToken.None),
            await free.DiagnoseAsync(_project.Key, CancellationToken.None), DateTimeOffset.Now);
        // The element type count is taken before the purge and compared afterwards to prove types
        // were removed.
        int types = new FilteredElementCollector(_doc).WhereElementIsElementType().GetElementCount();
        var report = CleanupReport.Build(plan, ["purge_unused"],
            await free.CleanAsync(_project.Key, plan.Approve(["purge_unused"]), plan.Revision, CancellationToken.None), DateTimeOffset.Now);
        Assert.True(new FilteredElementCollector(_doc).WhereElementIsElementType().GetElementCount() < types);
        var purged = Assert.Single(report.Items);
        Assert.Equal(ItemLevel.Ok, purged.Level);
        Assert.EndsWith(" removido(s).", purged.Detail);
        // A revision older than the plan's is refused rather than cleaned.
        await Assert.ThrowsAsync<FreeToolsException>(() =>
            free.CleanAsync(_project.Key, ["purge_unused"], plan.Revision - 1, CancellationToken.None));

        // A project key that is not the open document's is refused.
        await Assert.ThrowsAsync<FreeToolsException>(() => free.SummaryAsync("outro-projeto", CancellationToken.None));
    }

    [Fact]
    public async Task An_assistant_turn_calls_a_revit_tool_through_the_sdk_and_answers_from_it()
    {
        await Ok("create_levels", """{"levels":[{"name":"Mezanino","elevation_m":1.5}]}""");
        var server = Stub.Start();
        try
        {
            // The Anthropic client connects through the account connection to the StubServer's URL
            // with a token.
            var client = AiConnection.ForAccount(server.BaseUrl(), "token").CreateAnthropicClient();
            var agent = new ClaudeAgent(new AgentOptions { SystemPrompt = "Assistente." }, _host, ClaudeAgent.CreateSender(client));
            var texts = new List<string>();
            // The observer collects the assistant text, which must name the level created above.
            await agent.RunAsync("use list_levels", null, null, new TextObserver(texts), CancellationToken.None);
            Assert.Contains(texts, t => t.Contains("Mezanino"));
        }
        finally { await server.StopAsync(); }
    }

    /// <summary>
    /// edit_render reaches the image generator through the account: refused at balance 0. With a balance the
    /// generator's image comes back and is charged; saving it goes through WPF imaging (ImageFiles), which
    /// doesn't run here, so that half calls the tool's GeminiClient directly.
    /// </summary>
    [Fact]
    public async Task Edit_render_is_refused_at_balance_zero_and_the_generator_answers_and_charges_with_a_balance()
    {
        var server = Stub.Start();
        var folder = Directory.CreateTempSubdirectory("render").FullName;
        // The generator is expected to hand back these exact bytes.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var image = Path.Combine(folder, "fachada.png");
        File.WriteAllBytes(image, png);
        // These process-wide variables point edit_render at the StubServer, and they are cleared
        // in finally.
        Environment.SetEnvironmentVariable("BRADARA_SERVER_URL", server.BaseUrl());
        Environment.SetEnvironmentVariable("BRADARA_ACCOUNT_TOKEN", "token");
        try
        {
            var refused = await Run("edit_render", $$"""{"image":{{JsonSerializer.Serialize(image)}},"instruction":"Make it a cloudy afternoon"}""");
            Assert.True(refused.IsError);
            Assert.Contains("Sem saldo para gerar a imagem", refused.Content);
            // When refused for lack of balance, the tool leaves the folder holding only the source
            // image.
            Assert.Single(Directory.GetFiles(folder));

            server.State().BalanceCents = 100;
            using var generator = AiConnection.ForAccount(server.BaseUrl(), "token").CreateGeminiClient();
            var request = new GeminiImageRequest { Prompt = "Make it a cloudy afternoon", ImageSize = "1K" };
            request.Images.Add(new GeminiInputImage("image/png", png, "Image 1"));
            var result = await generator.GenerateAsync(request, "modelo", CancellationToken.None);
            Assert.Equal(png, result.Data);
            // Charging for the generation took 4 of the 100 cents.
            Assert.Equal(96, server.State().BalanceCents);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRADARA_SERVER_URL", null);
            Environment.SetEnvironmentVariable("BRADARA_ACCOUNT_TOKEN", null);
            await server.StopAsync();
        }
    }

    /// <summary>
    /// Collects only assistant text and approves every request.
    /// </summary>
    private sealed class TextObserver(List<string> texts) : IAgentObserver
    {
        public void OnAssistantText(string text) => texts.Add(text);
        public void OnProgressNote(string text) { }
        public void OnToolStarted(string toolUseId, string toolName, string inputJson) { }
        public void OnToolFinished(string toolUseId, string toolName, ToolOutcome outcome, double seconds) { }
        public void OnUsage(TurnUsage usage) { }
        public void OnNotice(string text, bool isError) { }
        public Task<bool> RequestApprovalAsync(ApprovalRequest request, CancellationToken ct) => Task.FromResult(true);
    }

    [Fact]
    public async Task The_normative_host_reads_the_mapped_regions_and_the_engine_checks_them()
    {
        await Ok("create_levels", """{"levels":[{"name":"Térreo","elevation_m":0}]}""");
        var view = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<View>().First();
        // Both regions start at the origin: a 20 × 30 lot and a 10 × 12 projection, given in
        // metres and converted by Rect.
        new FilledRegion(_doc, new FilledRegionType(_doc, "Lote"), view, [Rect(20, 30)]);
        new FilledRegion(_doc, new FilledRegionType(_doc, "Projeção"), view, [Rect(10, 12)]);
        // Region types are mapped to roles by name, which is how the extraction finds the lot and
        // the projection.
        var mapping = new ExtractionMapping
        {
            Rules =
            [
                new MappingRule { Kind = "tipo-de-regiao", Match = "Lote", Role = ElementRole.Terreno },
                new MappingRule { Kind = "tipo-de-regiao", Match = "Projeção", Role = ElementRole.Projecao },
            ],
        };

        var host = new RevitNormativeHost(_dispatcher, new RevitChangeHub(), "2026");
        var snapshot = await host.ExtractAsync(_project.Key, "p1", mapping, CancellationToken.None);
        var pack = NormativeEngineTests.Pack(NormativeEngineTests.Rule(RuleFamilies.TaxaOcupacao, NormativeEngineTests.Row("to-zm", max: 0.5)));
        var result = NormativeEngine.Run(pack, snapshot, NormativeEngineTests.Context(), NormativeEngineTests.Env, null, DateTimeOffset.UnixEpoch);

        var occupation = Assert.Single(result.Findings);
        Assert.Equal(Outcome.Conforme, occupation.Outcome);
        // The result is 120 / 600 = 0.2 again, compared to 3 decimals after the round trip through
        // feet.
        Assert.Equal(120.0 / 600.0, occupation.ObservedValue!.Value, 3);
    }

    [Fact]
    public void ExecuteCommand_with_an_unknown_id_fails_with_its_message()
    {
        string message = "";
        // The Revit entry point reports failure through its result and the ref message instead of
        // throwing.
        var result = new revit::BradaRa.CoreApplication().ExecuteCommand("inexistente", new ExternalCommandData(new UIApplication(new Application())), ref message);

        Assert.Equal(Result.Failed, result);
        Assert.Equal("Comando desconhecido: inexistente", message);
    }

    private static CurveLoop Rect(double widthM, double depthM)
    {
        // Corners are given in metres and converted to feet, and (i + 1) % 4 closes the loop back
        // to the first corner.
        XYZ P(double x, double y) => new(Ft(x), Ft(y), 0);
        var corners = new[] { P(0, 0), P(widthM, 0), P(widthM, depthM), P(0, depthM) };
        var loop = new CurveLoop();
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        return loop;
    }
}
