/*
 * Exercises the normative engine on a small synthetic site: a 20 × 30 lot, a 10 × 12 projection
 * and a front boundary on y = 0, checked against rule packs built by the shared helpers here. Each
 * test builds a pack, runs NormativeEngine.Run with the site, context and environment, and
 * inspects outcomes, observed values, summaries and diagnostics. The helpers are internal and
 * static, so the other test classes reuse the same site, context, pack and environment. The
 * geometry and snapshot-hash tests cover the measurements the engine relies on.
 */
using BradaRa.Normativo;
using BradaRa.Normativo.Geometria;
using Xunit;

namespace BradaRa.Tests.Normativo;

public class NormativeEngineTests
{
    /// <summary>
    /// Vertices go (x0,y0), (x1,y0), (x1,y1), (x0,y1), which runs counter-clockwise when x1 &gt; x0
    /// and y1 &gt; y0.
    /// </summary>
    internal static Polygon2 Rect(double x0, double y0, double x1, double y1)
        => new() { Outer = [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)] };

    /// <summary>
    /// Role origin defaults to Medido. The polygon is optional so that line-only elements can be
    /// built too.
    /// </summary>
    internal static SnapshotElement Element(string id, ElementRole role, Polygon2? polygon = null, ValueOrigin origin = ValueOrigin.Medido)
    {
        var e = new SnapshotElement { Id = id, Role = role, RoleOrigin = origin, Source = "teste" };
        if (polygon != null) e.Polygons.Add(polygon);
        return e;
    }

    /// <summary>Terreno 20 x 30 (600 m²), projeção 10 x 12 afastada 5 m da frente (y = 0).</summary>
    internal static ModelSnapshot Site(bool withLot = true)
    {
        var s = new ModelSnapshot { HostApp = "teste", SourceUnit = "m", UnitOrigin = ValueOrigin.Medido };
        if (withLot) s.Elements.Add(Element("lote", ElementRole.Terreno, Rect(0, 0, 20, 30)));
        s.Elements.Add(Element("casa", ElementRole.Projecao, Rect(5, 5, 15, 17)));
        // The setback from this front line to the projection is its y distance, 5 − 0 = 5.
        s.Elements.Add(new SnapshotElement { Id = "frente", Role = ElementRole.DivisaFrente, RoleOrigin = ValueOrigin.Medido, Lines = { new() { new(0, 0), new(20, 0) } } });
        // Seal is called last, after every element is in place; tests that add elements afterwards
        // call Seal again.
        return s.Seal();
    }

    /// <summary>
    /// The context is confirmed by a professional and has special regimes checked. Tests clear
    /// fields on a copy to see what blocks a conclusion.
    /// </summary>
    internal static SiteContext Context() => new()
    {
        ProjectName = "Casa", Zone = "ZM", ZoneSource = "mapa", UseClassification = "R1",
        Intervention = Intervention.EdificacaoNova, SpecialRegimesChecked = true,
        ConfirmedByProfessional = true, ResponsibleProfessional = "Eng. Teste", ConfirmedAt = DateTimeOffset.UnixEpoch,
    };

    internal static RuleVersionSpec Rule(string family, ParameterRow row) => new()
    {
        RuleId = "sp." + family, Family = family, Title = family, Status = CurationStatus.Aprovada,
        Precision = family == RuleFamilies.Recuos ? 0.005 : 0.0001, Parameters = [row],
    };

    /// <summary>
    /// Synthetic is set, which the report flags, and lei-art1 is the only provision any row cites.
    /// </summary>
    internal static RulePack Pack(params RuleVersionSpec[] rules) => new()
    {
        Code = "teste", Version = 1, Synthetic = true, Rules = [.. rules],
        Provisions = [new ProvisionRef { Id = "lei-art1", DocumentCode = "LEI", DocumentTitle = "Lei de teste", Path = "art. 1º", Text = "Texto." }],
    };

    internal static readonly AnalysisEnvironment Env = new() { AnalysisDate = new DateTime(2026, 1, 10), Production = false };

    internal static ParameterRow Row(string id, double? max = null, double? min = null, string unit = "razao", params (string, string)[] when)
    {
        // Every row is limited to zona = ZM, which Context supplies, and any extra conditions are
        // added after it.
        var row = new ParameterRow { Id = id, Max = max, Min = min, Unit = unit, ProvisionIds = ["lei-art1"] };
        row.When["zona"] = "ZM";
        foreach (var (k, v) in when) row.When[k] = v;
        return row;
    }

    [Fact]
    public void AnalysesASiteAgainstItsZoneRulesAndBuildsTheReport()
    {
        // Occupation is 120 / 600 = 0.2, under the 0.5 maximum, so Conforme. The front setback of
        // 5 falls below the 5.5 minimum, so Divergente.
        var pack = Pack(
            Rule(RuleFamilies.TaxaOcupacao, Row("to-zm", max: 0.5)),
            Rule(RuleFamilies.Recuos, Row("rec-frente", min: 5.5, unit: "m", when: ("lado", "frente"))));

        var result = NormativeEngine.Run(pack, Site(), Context(), Env, null, DateTimeOffset.UnixEpoch);

        var occupation = result.Findings.Single(f => f.Family == RuleFamilies.TaxaOcupacao);
        Assert.Equal(Outcome.Conforme, occupation.Outcome);
        Assert.Equal(120.0 / 600.0, occupation.ObservedValue!.Value, 6);
        Assert.Contains("lei-art1", occupation.Basis.Select(b => b.Id));
        var setback = result.Findings.Single(f => f.Family == RuleFamilies.Recuos);
        Assert.Equal(Outcome.Divergente, setback.Outcome);
        Assert.Equal(5.0, setback.ObservedValue!.Value, 6);
        Assert.Contains("frente", setback.ElementIds);

        // The HTML is decoded first so that accented labels compare as plain text.
        var html = System.Net.WebUtility.HtmlDecode(ReportBuilder.Html(result, Context(), "teste"));
        Assert.Contains("Recuo abaixo do mínimo", html);
        Assert.Contains("Divergente (1)", html);
        Assert.Contains("PACOTE SINTÉTICO", html);
    }

    [Fact]
    public void MissingLotIsAGapNotAPass()
    {
        var pack = Pack(Rule(RuleFamilies.TaxaOcupacao, Row("to-zm", max: 0.5)));
        // Without the lot there is no denominator for the occupation rate. The result is
        // Inconclusivo with insufficient data and a blocking diagnostic naming the lot, not a
        // pass.
        var result = NormativeEngine.Run(pack, Site(withLot: false), Context(), Env, null, DateTimeOffset.UnixEpoch);

        var f = Assert.Single(result.Findings);
        Assert.Equal(Outcome.Inconclusivo, f.Outcome);
        Assert.Equal(DataQuality.Insuficiente, f.DataQuality);
        Assert.Contains(result.Diagnostics, d => d.Severity == GapSeverity.Bloqueante && d.Message.Contains("terreno"));
    }

    [Fact]
    public void InferredRolesUnconfirmedSitesAndUnpublishedPacksNeverConclude()
    {
        var pack = Pack(Rule(RuleFamilies.TaxaOcupacao, Row("to-zm", max: 0.5)));
        var inferred = Site();
        // Elements[0] is the lot here, since Site adds it first.
        inferred.Elements[0].RoleOrigin = ValueOrigin.Inferido;
        Assert.Equal(Outcome.Inconclusivo, NormativeEngine.Run(pack, inferred, Context(), Env, null, DateTimeOffset.UnixEpoch).Findings[0].Outcome);

        var unconfirmed = Context();
        unconfirmed.ConfirmedByProfessional = false;
        Assert.Equal(Outcome.Inconclusivo, NormativeEngine.Run(pack, Site(), unconfirmed, Env, null, DateTimeOffset.UnixEpoch).Findings[0].Outcome);

        var production = new AnalysisEnvironment { AnalysisDate = Env.AnalysisDate, Production = true };
        // Production with a synthetic pack gives ForaDaCobertura. The requested id that no rule in
        // the pack carries is reported in a notice.
        var result = NormativeEngine.Run(pack, Site(), Context(), production, ["sp.taxa-ocupacao", "sp.nao-existe"], DateTimeOffset.UnixEpoch);
        Assert.Equal(Outcome.ForaDaCobertura, result.Findings[0].Outcome);
        Assert.Contains(result.Notices, n => n.Contains("sp.nao-existe"));
    }

    [Fact]
    public void ParameterRowsSelectByConditionsExceptionsAndPrecision()
    {
        // Sem dado para a condição: enquadramento indefinido, não "fora".
        var byUse = Rule(RuleFamilies.TaxaOcupacao, Row("to-nr", max: 0.5, when: ("uso", "nR1")));
        var noUse = Context();
        noUse.UseClassification = string.Empty;
        // With the use classification empty, the condition cannot be judged and the summary says
        // data is missing. Context's R1 does not equal nR1, so with it the row is out of scope.
        Assert.Contains("faltam dados", NormativeEngine.Run(Pack(byUse), Site(), noUse, Env, null, DateTimeOffset.UnixEpoch).Findings[0].Summary);
        Assert.Equal(Outcome.ForaDaCobertura, NormativeEngine.Run(Pack(byUse), Site(), Context(), Env, null, DateTimeOffset.UnixEpoch).Findings[0].Outcome);

        // Duas linhas igualmente específicas com limites diferentes: conflito.
        var conflict = Rule(RuleFamilies.TaxaOcupacao, Row("a", max: 0.5));
        // Rows a and b both hold only the zona condition, so neither is more specific, and their
        // limits of 0.5 and 0.6 conflict.
        conflict.Parameters.Add(Row("b", max: 0.6));
        Assert.Contains("Conflito", NormativeEngine.Run(Pack(conflict), Site(), Context(), Env, null, DateTimeOffset.UnixEpoch).Findings[0].Summary);

        // Exceção isenta prevalece.
        var exempt = Rule(RuleFamilies.TaxaOcupacao, Row("to-zm", max: 0.1));
        // Context's intervention is EdificacaoNova, so the exemption applies and overrides the 0.1
        // limit that 0.2 would exceed.
        exempt.Exceptions.Add(new ExceptionSpec { Description = "Reforma sem acréscimo", Effect = ExceptionEffect.Isenta, When = new() { ["intervencao"] = "EdificacaoNova" }, ProvisionIds = ["lei-art1"] });
        Assert.Equal(Outcome.NaoAplicavel, NormativeEngine.Run(Pack(exempt), Site(), Context(), Env, null, DateTimeOffset.UnixEpoch).Findings[0].Outcome);

        // Limite dentro da precisão: inconclusivo, nunca conforme.
        var atLimit = NormativeEngine.Run(Pack(Rule(RuleFamilies.TaxaOcupacao, Row("to-zm", max: 0.2))), Site(), Context(), Env, null, DateTimeOffset.UnixEpoch).Findings[0];
        Assert.Equal(Outcome.Inconclusivo, atLimit.Outcome);
        Assert.Contains(atLimit.Pending, p => p.Contains("precisão"));
    }

    [Fact]
    public void AreaFamiliesUniteOverlapsAndCompareDeclaredAreasWithoutALot()
    {
        var snapshot = Site();
        foreach (var (id, rect) in new[] { ("a1", Rect(0, 0, 10, 10)), ("a2", Rect(5, 0, 15, 10)) })
        {
            var area = Element(id, ElementRole.AreaComputavel, rect);
            area.Level = "Térreo";
            snapshot.Elements.Add(area);
        }
        // a1 and a2 overlap in a 5 × 10 strip, so the computable total is 100 + 100 − 50 = 150,
        // not the raw sum of 200.
        var coefficient = NormativeEngine.Run(Pack(Rule(RuleFamilies.CoeficienteAproveitamento, Row("ca", max: 1))), snapshot.Seal(), Context(), Env, null, DateTimeOffset.UnixEpoch).Findings[0];
        Assert.Equal(150, coefficient.Measurements.Single(m => m.Name == "Área computável total").Value, 6);

        // Sem contorno de terreno, a consistência compara só as áreas declaradas dos elementos.
        var noLot = Site(withLot: false);
        var declared = Element("sala", ElementRole.AreaComputavel, Rect(0, 0, 10, 10));
        // The declared 100 m² matches the 10 × 10 polygon, inside the 5 % relative tolerance, so
        // the check passes with no lot present.
        declared.Properties["areaDeclaradaM2"] = "100";
        noLot.Elements.Add(declared);
        var row = Row("cons");
        row.RelativeTolerance = 0.05;
        var consistency = NormativeEngine.Run(Pack(Rule(RuleFamilies.ConsistenciaAreas, row)), noLot.Seal(), Context(), Env, null, DateTimeOffset.UnixEpoch).Findings[0];
        Assert.Equal(Outcome.Conforme, consistency.Outcome);
    }

    [Fact]
    public void GeometryUnitesOverlapsAndMeasuresSetbacks()
    {
        // The union of the two overlapping squares is 150, while SumOfAreas counts the overlap
        // twice and gives 200.
        var union = Geo.Union([Rect(0, 0, 10, 10), Rect(5, 0, 15, 10)]);
        Assert.Equal(150, Geo.Area(union), 6);
        Assert.Equal(200, Geo.SumOfAreas([Rect(0, 0, 10, 10), Rect(5, 0, 15, 10)]), 6);
        var holed = Rect(0, 0, 10, 10);
        // A 2 × 2 hole takes 4 from the outer square's 100, leaving 96.
        holed.Holes.Add(Rect(2, 2, 4, 4).Outer);
        Assert.Equal(96, Geo.Area(Geo.Union([holed])), 6);
        // The union spans y 0 to 10, so the segment at y = 13 lies 3 away. The segment from (3,3)
        // to (4,4) lies inside the union, giving 0.
        Assert.Equal(3, Geo.MinDistance(union, [new(0, 13), new(20, 13)]), 6);
        Assert.Equal(0, Geo.MinDistance(union, [new(3, 3), new(4, 4)]));
        Assert.True(Geo.Contains(Rect(0, 0, 10, 10).Outer, new Point2(5, 5)));
    }

    [Fact]
    public void SnapshotHashIgnoresReadTimeButFollowsContent()
    {
        var a = Site();
        var b = Site();
        b.ExtractedAt = DateTimeOffset.UtcNow;
        // ExtractedAt is left out of the hashed content, so the hashes match until a projection
        // vertex moves.
        Assert.Equal(a.ContentHash, b.ComputeHash());
        b.Elements[1].Polygons[0].Outer[0] = new Point2(4, 5);
        Assert.NotEqual(a.ContentHash, b.ComputeHash());
    }
}
