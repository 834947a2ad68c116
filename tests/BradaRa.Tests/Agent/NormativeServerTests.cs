/*
 * Runs the normative module against a local server whose account holds zero balance. ReadyModule
 * takes a project through opening, activation, settings with a site context and a mapping rule,
 * and data-sharing consent. The in-memory Host keeps the project binding and returns the engine
 * tests' site snapshot on every extraction. An analysis without explanations completes at no
 * charge, and its report and history come back from the server. A consultation is refused with
 * 402.
 */
using BradaRa.Agent.Normativo;
using BradaRa.Normativo;
using BradaRa.StubServer;
using BradaRa.Tests.Normativo;
using Stub = BradaRa.StubServer.StubServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BradaRa.Tests.Agent;

/// <summary>The normative module with a session, against the local stand-in server (balance 0).</summary>
public sealed class NormativeServerTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private NormativeApiClient _api = null!;
    /// <summary>
    /// A unique temporary folder per instance. DisposeAsync deletes it only if it was created.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bradara-normativo-" + Guid.NewGuid().ToString("N"));

    public Task InitializeAsync()
    {
        _server = Stub.Start();
        _api = new NormativeApiClient(_server.BaseUrl(), "token-de-teste", null);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Disposal order is the client, then the server, then the project folder.
        _api.Dispose();
        await _server.StopAsync();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>An activated project with consent, a confirmed site context and a mapping.</summary>
    private async Task<NormativeModule> ReadyModule()
    {
        // The document path and the project store both live under _folder, so DisposeAsync removes
        // everything the module wrote.
        var module = new NormativeModule(new Host(Path.Combine(_folder, "casa.rvt")), () => _api, new NormativeProjectStore(_folder), "casa");
        await module.OpenAsync();
        await module.ActivateAsync();
        // The rule maps regions of kind Lote to the Terreno role, which gives the analysis its
        // lot.
        module.UpdateSettings(s =>
        {
            s.Context = NormativeEngineTests.Context();
            s.Mapping.Rules.Add(new MappingRule { Kind = "tipo-de-regiao", Match = "Lote", Role = ElementRole.Terreno });
        });
        module.GrantDataSharing();
        return module;
    }

    [Fact]
    public async Task An_analysis_without_explanations_runs_the_engine_on_the_server_for_free_and_its_report_comes_back()
    {
        using var module = await ReadyModule();

        // An empty rule list still yields a finding for every São Paulo candidate. With explain
        // false the run is free, so it succeeds at balance 0.
        var run = await module.AnalyzeAsync(Array.Empty<string>(), explain: false, progress: null);

        Assert.Equal("concluida", run.Status);
        Assert.Equal(0, run.ChargedCents);
        // The run's snapshot hash must match the snapshot Host.ExtractAsync returned, which shows
        // the server analysed this extraction.
        Assert.Equal(NormativeEngineTests.Site().ContentHash, run.Result!.SnapshotHash);
        Assert.Equal(Catalog.SaoPauloCandidates().Select(r => r.RuleId), run.Result.Findings.Select(f => f.RuleId));
        var occupation = run.Result.Findings.Single(f => f.Family == RuleFamilies.TaxaOcupacao);
        Assert.Equal(Outcome.ForaDaCobertura, occupation.Outcome);   // rules in preparation: measured, no conclusion
        // Rounded to 3 places, the lot measures 600 and the projection 120.
        Assert.Equal(new[] { 600.0, 120.0 }, occupation.Measurements.Select(m => Math.Round(m.Value, 3)));   // lot, projection

        var html = await module.ReportHtmlAsync(run);
        // The report HTML carries the run id in D format and the rule id.
        Assert.Contains(run.Id.ToString("D"), html);
        Assert.Contains(occupation.RuleId, html);
        // The server's history for the bound project holds exactly this run.
        Assert.Equal(run.Id, Assert.Single(await _api.HistoryAsync(module.Binding!.ModuleProjectId, CancellationToken.None)).Id);
    }

    [Fact]
    public async Task A_consultation_is_refused_for_want_of_balance()
    {
        using var module = await ReadyModule();

        // The refusal carries status 402 and the code saldo_insuficiente. The balance stays at 0,
        // so nothing was charged.
        var refused = await Assert.ThrowsAsync<NormativeApiException>(() => module.ConsultAsync("Qual a taxa de ocupação máxima?", useProject: true));

        Assert.Equal(402, refused.StatusCode);
        Assert.Equal("saldo_insuficiente", refused.Code);
        Assert.Equal(0, _server.State().BalanceCents);
    }

    /// <summary>A saved document that holds its binding in memory and reads as the stand-in site.</summary>
    private sealed class Host(string path) : INormativeHost
    {
        /// <summary>
        /// The binding is held in memory, and WriteBindingAsync returns the value it stored.
        /// </summary>
        private ProjectBinding? _binding;

        public string HostApp => "teste";
        public Task<ProjectBinding?> ReadBindingAsync(string projectKey, CancellationToken ct) => Task.FromResult(_binding);
        public Task<ProjectBinding> WriteBindingAsync(string projectKey, ProjectBinding binding, CancellationToken ct) => Task.FromResult(_binding = binding);
        public Task<(string PathName, string DocumentId)> DocumentIdentityAsync(string projectKey, CancellationToken ct) => Task.FromResult((path, "doc-1"));
        public Task<MappingCandidates> ListCandidatesAsync(string projectKey, CancellationToken ct) => Task.FromResult(new MappingCandidates());
        public Task<ModelSnapshot> ExtractAsync(string projectKey, string moduleProjectId, ExtractionMapping mapping, CancellationToken ct)
            => Task.FromResult(NormativeEngineTests.Site());
        /// <summary>
        /// LocateAsync returns an empty string, and WatchChanges returns a MemoryStream that serves
        /// only as a disposable.
        /// </summary>
        public Task<string> LocateAsync(string projectKey, IReadOnlyCollection<string> elementIds) => Task.FromResult(string.Empty);
        public Task<CorrectionOutcome> ApplyCorrectionAsync(string projectKey, CorrectionProposal proposal, string option, CancellationToken ct)
            => Task.FromResult(new CorrectionOutcome());
        public IDisposable WatchChanges(string projectKey, Action changed) => new MemoryStream();
    }
}
