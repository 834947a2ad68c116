/*
 * Drives agent turns end to end against a local HTTP server started through IAsyncLifetime. xUnit
 * builds a new instance per test, so each test gets its own server and fresh account state.
 * NewAgent wires an SDK client, authenticated with one fixed token, into an agent that has a
 * single wall-creating tool. The tests cover the paid-turn runner, the cost preview, the purchase
 * catalog, file deletion on reset and the image count. Recorder approves every tool request, and
 * StopPrompts answers every pause with Stop, so a turn ends as soon as it pauses.
 */
using System.Text.Json;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.Credits;
using BradaRa.Agent.History;
using BradaRa.StubServer;
using Stub = BradaRa.StubServer.StubServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BradaRa.Tests.Agent;

/// <summary>Turns through the SDK and the account client against the local stand-in server.</summary>
public sealed class AssistantTurnTests : IAsyncLifetime
{
    /// <summary>
    /// The same token is used by the SDK client and by the credits and purchase APIs, so they all
    /// act for one account on the server.
    /// </summary>
    private const string Token = "token-de-teste";
    private WebApplication _server = null!;

    public Task InitializeAsync()
    {
        // Started here and stopped in DisposeAsync, so no server state is shared between tests.
        _server = Stub.Start();
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => _server.StopAsync();

    private ClaudeAgent NewAgent(IToolHost tools)
    {
        // The SDK client is pointed at the local server with the account token, so the model calls
        // and the account calls reach the same server.
        var client = AiConnection.ForAccount(_server.BaseUrl(), Token).CreateAnthropicClient();
        return new ClaudeAgent(new AgentOptions { SystemPrompt = "Assistente de teste." }, tools,
            ClaudeAgent.CreateSender(client), new AnthropicFileUploader(client));
    }

    [Fact]
    public async Task A_paid_turn_without_balance_asks_and_stops_before_the_model()
    {
        var account = new AccountClient(_server.BaseUrl());
        var prompts = new StopPrompts();
        var agent = NewAgent(new WallTools());
        // CreditsApi reads the token through the delegate on each use. A new account on this
        // server holds 0 cents, so the runner has to pause with NoBalance.
        var runner = new PaidTurnRunner(agent, new CreditsApi(account, () => Token), prompts, null, null);

        var outcome = await runner.RunAsync(new TurnRequest { Question = "use criar_parede nome=P2" },
            new Recorder(), default);

        // StopPrompts turns the pause into Cancelled. MessageCount 0 shows the question never
        // entered the agent's history, so nothing reached the model.
        Assert.Equal(TurnResult.Cancelled, outcome.Result);
        var pause = Assert.Single(prompts.Pauses);
        Assert.Equal(PauseKind.NoBalance, pause.Kind);
        Assert.Equal(0, pause.BalanceCents);
        Assert.Equal(0, agent.MessageCount);
    }

    [Fact]
    public async Task The_cost_preview_is_estimated_without_a_task_and_a_newer_paste_supersedes_the_older()
    {
        // A 50 ms debounce with MinInterval zero lets two quick calls collapse into one estimate
        // without any wait for a rate window.
        var preview = new PlanPreview(new CreditsApi(new AccountClient(_server.BaseUrl()), () => Token), () => DateTimeOffset.Now)
            { Debounce = TimeSpan.FromMilliseconds(50), MinInterval = TimeSpan.Zero };
        var body = NewAgent(new WallTools()).BuildNextRequestJson();
        // Each paste combines the agent's next-request body with pasted text of the given length
        // and a question. It is passed as a delegate, so the preview decides when to build it.
        PlanRequest Paste(int chars) => new() { Level = "leve", Request = PlanPreviewBody.With(body, new string('x', chars), "quanto custa?") };

        // This call is not awaited. The second call arrives inside the debounce window, so this
        // task ends with null instead of an estimate.
        var superseded = preview.RequestAsync(() => Paste(10), default);
        var latest = await preview.RequestAsync(() => Paste(40_000), default);

        Assert.Null(await superseded);
        Assert.NotNull(latest);
        // A preview creates no task, so TaskId stays null. 40 000 pasted characters must price the
        // first step above 1 cent.
        Assert.Null(latest.TaskId);
        Assert.True(latest.FirstStepCents > 1);
    }

    [Fact]
    public async Task The_purchase_page_lists_the_server_catalog()
    {
        var api = new PurchaseApi(new AccountClient(_server.BaseUrl()), () => Token);

        var page = PurchasePageModel.From(await api.GetCatalogAsync(default));

        // Only non-emptiness is checked, so the test passes with any catalog the server returns.
        Assert.NotEmpty(page.Plans);
        Assert.NotEmpty(page.Packs);
    }

    [Fact]
    public async Task A_dropped_conversation_deletes_the_files_it_uploaded()
    {
        var client = AiConnection.ForAccount(_server.BaseUrl(), Token).CreateAnthropicClient();
        var uploader = new AnthropicFileUploader(client);
        var agent = new ClaudeAgent(new AgentOptions { SystemPrompt = "Assistente de teste." }, new WallTools(),
            ClaudeAgent.CreateSender(client), uploader);
        // A four-byte image body is enough here, because only the upload matters. The uploaded
        // file's id then appears in the next request body.
        await agent.RunAsync("o que há na imagem?", null, [Attachment.Image("planta.png", "image/png", [137, 80, 78, 71])], new Recorder(), default);
        // The regex pulls the server-issued file id out of the serialized next request. This shows
        // the attachment was sent as a file reference.
        var fileId = System.Text.RegularExpressions.Regex.Match(agent.BuildNextRequestJson().ToJsonString(), "file_stub_\\w+").Value;
        Assert.NotEmpty(fileId);

        // Files are removed through the uploader that sent them, and Reset then empties the
        // conversation.
        await uploader.DeleteAllAsync();
        agent.Reset();

        // Deleting the same id again must fail, which shows the server no longer has the file.
        await Assert.ThrowsAnyAsync<Exception>(() => client.Files.Delete(fileId));
        Assert.Equal(0, agent.MessageCount);
    }

    [Fact]
    public async Task Only_attached_images_that_were_sent_count_toward_the_image_limit()
    {
        var agent = NewAgent(new WallTools());
        Attachment[] image = [Attachment.Image("planta.png", "image/png", [137, 80, 78, 71])];

        // PrepareTurnAsync stages the turn without running it. After DiscardPreparedTurn the image
        // must not count. A full RunAsync with the same attachment counts it once.
        await agent.PrepareTurnAsync("o que há na imagem?", null, image, new Recorder(), default);
        agent.DiscardPreparedTurn();
        Assert.Equal(0, agent.Export().ImagesInHistory);

        await agent.RunAsync("o que há na imagem?", null, image, new Recorder(), default);
        Assert.Equal(1, agent.Export().ImagesInHistory);
    }

    /// <summary>
    /// This tool host offers criar_parede with a required string nome and records every wall it
    /// creates. GetApprovalRequestAsync returns null, so no approval is asked.
    /// </summary>
    private sealed class WallTools : IToolHost
    {
        public List<string> Created { get; } = new();

        public IReadOnlyList<ToolDefinition> Definitions { get; } =
        [
            new ToolDefinition("criar_parede", "Cria uma parede.", JsonDocument.Parse(
                """{"type":"object","properties":{"nome":{"type":"string"}},"required":["nome"]}""").RootElement),
        ];

        public Task<ApprovalRequest?> GetApprovalRequestAsync(string name, JsonElement input, CancellationToken ct) =>
            Task.FromResult<ApprovalRequest?>(null);

        public Task<ToolOutcome> ExecuteAsync(string name, JsonElement input, CancellationToken ct)
        {
            // The schema marks nome as required, so the property is read directly.
            string wall = input.GetProperty("nome").GetString()!;
            Created.Add(wall);
            return Task.FromResult(ToolOutcome.Ok("parede " + wall + " criada"));
        }
    }

    private sealed class Recorder : IAgentObserver
    {
        public List<string> Texts { get; } = new();
        public void OnAssistantText(string text) => Texts.Add(text);
        public void OnProgressNote(string text) { }
        public void OnToolStarted(string toolUseId, string toolName, string inputJson) { }
        public void OnToolFinished(string toolUseId, string toolName, ToolOutcome outcome, double seconds) { }
        public void OnUsage(TurnUsage usage) { }
        public void OnNotice(string text, bool isError) { }
        public Task<bool> RequestApprovalAsync(ApprovalRequest request, CancellationToken ct) => Task.FromResult(true);
    }

    /// <summary>
    /// Credit prompts that decline saved answers, confirm every cost, cancel ultra, and record
    /// every pause before choosing Stop.
    /// </summary>
    private sealed class StopPrompts : ICreditPrompts
    {
        public List<PauseInfo> Pauses { get; } = new();
        public Task<bool> UseSavedAnswerAsync(SavedAnswer saved, CancellationToken ct) => Task.FromResult(false);
        public Task<bool> ConfirmCostAsync(TaskPlan plan, CancellationToken ct) => Task.FromResult(true);
        public Task<UltraChoice> ConfirmUltraAsync(TaskPlan plan, CancellationToken ct) => Task.FromResult(UltraChoice.Cancel);
        public void OnPlanned(TaskPlan plan, string requestedLevel) { }

        public Task<PauseChoice> OnPausedAsync(PauseInfo info, CancellationToken ct)
        {
            Pauses.Add(info);
            return Task.FromResult(new PauseChoice(PauseAction.Stop));
        }
    }
}
