/*
 * Checks the rule self-test and the pre-analysis diagnostics, reusing the site, context, rule and
 * row helpers of NormativeEngineTests through a static import. The self-test runs a rule against
 * reviewed cases and a provision map and reports each failure as a line. The diagnostics turn
 * snapshot gaps and context problems into items tied to rule families, from which the ready
 * families and a correction plan are derived.
 */
using BradaRa.Normativo;
using Xunit;
using static BradaRa.Tests.Normativo.NormativeEngineTests;

namespace BradaRa.Tests.Normativo;

public class SelfTestAndDiagnosticsTests
{
    private static readonly Dictionary<string, ProvisionRef> Provisions = new()
    {
        ["lei-art1"] = new ProvisionRef { Id = "lei-art1", DocumentCode = "LEI", Path = "art. 1º" },
    };

    [Fact]
    public void SelfTestPassesACalibratedRuleAndFailsAWrongCase()
    {
        var rule = Rule(RuleFamilies.TaxaOcupacao, Row("to-zm", max: 0.5));
        // A rule still under review is tested. The good case expects Conforme at 0.2, the site's
        // 120 / 600 occupation.
        rule.Status = CurationStatus.EmRevisao;
        var good = new RuleTestCase { Name = "casa", AnalysisDate = Env.AnalysisDate, Snapshot = Site(), Context = Context(), ExpectedOutcome = Outcome.Conforme, ExpectedValue = 0.2, ReviewedBy = "Revisor" };

        var report = RuleSelfTest.Run(rule, [good], Provisions);
        Assert.True(report.Passed, report.ToString());

        var wrong = new RuleTestCase { Name = "errado", AnalysisDate = Env.AnalysisDate, Snapshot = Site(), Context = Context(), ExpectedOutcome = Outcome.Divergente, ReviewedBy = "Revisor" };
        // Two failures are expected: the case that wrongly expects Divergente for a conforming
        // site, and, with the provision map empty, the basis check.
        var failed = RuleSelfTest.Run(rule, [wrong], new Dictionary<string, ProvisionRef>());
        Assert.False(failed.Passed);
        Assert.Contains("[FALHA] Caso \"errado\"", failed.ToString());
        Assert.Contains("[FALHA] Fundamentos não aprovados", failed.ToString());
    }

    [Fact]
    public void DiagnosticsReportGapsSiteProblemsAndReadyFamilies()
    {
        var snapshot = Site();
        // The gap's role is Permeavel, so it is tied only to the permeability family.
        snapshot.Gaps.Add(new DataGap { Code = "polilinha-aberta", Severity = GapSeverity.Bloqueante, Role = ElementRole.Permeavel, Message = "Polilinha aberta.", ElementIds = { "7A" }, Data = { ["distanciaM"] = "0,01" } });
        var context = Context();
        context.Zone = "ZXX";
        var families = new[] { RuleFamilies.TaxaOcupacao, RuleFamilies.Permeabilidade, RuleFamilies.Gabarito };

        var items = NormativeDiagnostics.Run(snapshot, context, families);

        var gap = items.Single(i => i.Code == "polilinha-aberta");
        Assert.Equal([RuleFamilies.Permeabilidade], gap.Families);
        Assert.Contains(items, i => i.Code == "imovel" && i.Message.Contains("ZXX"));
        Assert.Contains(items, i => i.Families.Contains(RuleFamilies.Gabarito) && i.Message.Contains("ponto mais alto"));
        // With zone ZXX no family is ready. After switching to ZM on a site without the gap, only
        // the occupation rate is ready.
        Assert.Empty(NormativeDiagnostics.Ready(items, families));

        context.Zone = "ZM";
        Assert.Equal([RuleFamilies.TaxaOcupacao], NormativeDiagnostics.Ready(NormativeDiagnostics.Run(Site(), context, families), families));

        // The open-polyline gap yields one correction: closing the polyline of element 7A.
        var fix = Assert.Single(CorrectionPlanner.Plan(snapshot, items));
        Assert.Equal(CorrectionKind.FecharPolilinha, fix.Kind);
        Assert.Equal(["7A"], fix.ElementIds);
    }
}
