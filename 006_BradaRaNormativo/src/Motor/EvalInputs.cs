using System.Globalization;
using BradaRa.Normativo.Domain;
using BradaRa.Normativo.Geometria;
using BradaRa.Normativo.Leitura;
using Clipper2Lib;

namespace BradaRa.Normativo.Motor;

/// <summary>
/// Entradas geométricas normalizadas, derivadas da leitura do projeto (contornos classificados,
/// cotas, áreas) e do contexto declarado pelo profissional: terreno (união de vários contornos,
/// com validação de sobreposição), projeção da edificação e distância até cada divisa. Um
/// elemento classificado por inferência do leitor nunca entra no cálculo: o achado correspondente
/// vai para Problems.
/// </summary>
internal sealed class EvalInputs
{
    public EvalInputs(ModelSnapshot snapshot, SiteContext context)
    {
        Snapshot = snapshot;
        Context = context;
    }

    public ModelSnapshot Snapshot { get; }
    public SiteContext Context { get; }

    // Diferença relativa admissível entre a área medida do terreno e a área declarada.
    public const double LotAgreementTolerance = 0.005;

    // Tolerância abaixo da qual áreas que deveriam coincidir (p.ex. overlap de polígonos)
    // ainda são tratadas como ruído numérico do recorte, não como achado de projeto.
    public const double AreaNoiseM2 = 0.0001;

    public static string F(double v, int decimals = 4) => v.ToString("0." + new string('#', decimals), CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>Elementos do papel que podem entrar no cálculo; inferidos e de link viram achado.</summary>
    private List<SnapshotElement> Usable(ElementRole role, CalcResult r)
    {
        var found = Snapshot.WithRole(role).ToList();
        foreach (var e in found.Where(e => e.RoleOrigin == ValueOrigin.Inferido))
            r.Problems.Add($"Elemento {e.Id} classificado como {role} por inferência, sem confirmação: não entra no cálculo.");
        foreach (var e in found.Where(e => e.FromLink))
            r.Warnings.Add($"Elemento {e.Id} vem de um modelo vinculado.");
        return found.Where(e => e.RoleOrigin != ValueOrigin.Inferido).ToList();
    }

    private static IEnumerable<Polygon2> PolygonsOf(IEnumerable<SnapshotElement> elements) => elements.SelectMany(e => e.Polygons);

    /// <summary>
    /// Terreno: todos os contornos classificados como Terreno são validados como um conjunto —
    /// sem sobreposição (que contaria o mesmo trecho duas vezes) e, se houver mais de um, com a
    /// declaração explícita de que são vários lotes. A área usada no cálculo segue a base da regra
    /// (medida, declarada ou a menor das duas); sem base, vale a medida, e divergência acima da
    /// tolerância em relação à declarada é achado.
    /// </summary>
    public (PathsD? Lot, double? Area) Lot(CalcResult r, ParameterRow? row)
    {
        var lots = Usable(ElementRole.Terreno, r);
        PathsD? lot = null;
        double? measured = null;
        if (lots.Count == 0 || lots.All(l => l.Polygons.Count == 0))
            r.Problems.Add("Nenhum contorno de terreno fechado classificado no projeto.");
        else
        {
            if (lots.Count > 1 && !Context.MultipleLots)
                r.Problems.Add($"Há {lots.Count} contornos de terreno, mas o imóvel não foi marcado como de múltiplos lotes.");
            lot = Geo.Union(PolygonsOf(lots));
            measured = Geo.Area(lot);
            var sum = Geo.SumOfAreas(PolygonsOf(lots));
            if (sum - measured.Value > AreaNoiseM2)
                r.Problems.Add($"Contornos de terreno sobrepostos ({F(sum - measured.Value)} m²).");
            r.Measurements.Add(new Measurement
            {
                Name = "Área do terreno medida",
                Value = measured.Value,
                Unit = "m²",
                Origin = ValueOrigin.Medido,
                Method = "União dos contornos classificados como terreno",
                ElementIds = lots.Select(l => l.Id).ToList(),
            });
            r.ElementIds.AddRange(lots.Select(l => l.Id));
        }

        var declared = Context.DeclaredLotAreaM2.Value;
        if (declared is not null)
        {
            r.Measurements.Add(new Measurement
            {
                Name = "Área do terreno declarada",
                Value = declared.Value,
                Unit = "m²",
                Origin = ValueOrigin.Confirmado,
                Method = string.IsNullOrWhiteSpace(Context.DeclaredLotAreaM2.Source) ? "fonte não registrada" : Context.DeclaredLotAreaM2.Source,
            });
            if (string.IsNullOrWhiteSpace(Context.DeclaredLotAreaM2.Source))
                r.Warnings.Add("Área declarada do terreno sem fonte registrada.");
        }

        double? used;
        var basis = row?.LotAreaBasis?.Trim().ToLowerInvariant() ?? string.Empty;
        switch (basis)
        {
            case "medida":
                used = measured;
                break;
            case "declarada":
                if (declared is null) r.Problems.Add("A regra usa a área declarada do terreno, que não foi informada.");
                used = declared;
                break;
            case "menor":
                if (measured is null || declared is null) r.Problems.Add("A regra usa a menor entre a área medida e a declarada: as duas são necessárias.");
                used = (measured is not null && declared is not null) ? Math.Min(declared.Value, measured.Value) : null;
                break;
            default:
                if (measured is not null && declared is not null)
                {
                    var relative = Math.Abs(measured.Value - declared.Value) / Math.Max(measured.Value, declared.Value);
                    if (relative > LotAgreementTolerance)
                        r.Problems.Add($"Área do terreno medida ({F(measured.Value, 2)} m²) diverge da declarada ({F(declared.Value, 2)} m²) em {F(relative * 100, 2)}%: confirme qual vale antes de concluir.");
                    used = measured;
                }
                else used = measured ?? declared;
                break;
        }
        if (used is not null && used.Value <= 0) r.Problems.Add("Área do terreno nula ou negativa.");
        if (used is not null) r.Steps.Add($"Área do terreno usada: {F(used.Value, 2)} m²" + (basis.Length > 0 ? $" (base: {basis})" : string.Empty) + ".");
        return (lot, used);
    }

    /// <summary>Projeção: união de todos os contornos classificados como projeção.</summary>
    public PathsD? Projection(CalcResult r, PathsD? lot)
    {
        var projections = Usable(ElementRole.Projecao, r);
        if (projections.Count == 0 || projections.All(p => p.Polygons.Count == 0))
        {
            r.Problems.Add("Nenhuma projeção da edificação classificada no projeto.");
            return null;
        }
        var union = Geo.Union(PolygonsOf(projections));
        var area = Geo.Area(union);
        var sum = Geo.SumOfAreas(PolygonsOf(projections));
        r.Measurements.Add(new Measurement { Name = "Projeção (união)", Value = area, Unit = "m²", Origin = ValueOrigin.Medido, Method = $"União de {projections.Sum(p => p.Polygons.Count)} polígono(s) classificados como projeção (soma simples: {F(sum, 2)} m²)", ElementIds = projections.Select(p => p.Id).ToList() });
        r.ElementIds.AddRange(projections.Select(p => p.Id));
        if (lot is not null)
        {
            var outside = Geo.Area(Geo.Difference(union, lot));
            if (outside > AreaNoiseM2) r.Problems.Add($"Parte da projeção ({F(outside, 2)} m²) está fora do contorno do terreno: confira o contorno e as classificações.");
        }
        CheckHostAreas(projections, r);
        return union;
    }

    /// <summary>
    /// Área hospedeira informada pelo próprio programa: quando o elemento também tem polígono,
    /// ela é cruzada com a área dele (diferença acima de 0,1%, no mínimo 0,01 m², vira aviso).
    /// </summary>
    public void CheckHostAreas(IEnumerable<SnapshotElement> elements, CalcResult r)
    {
        foreach (var e in elements)
        {
            if (!e.HostAreaM2.HasValue) continue;
            var stated = e.HostAreaM2.Value;
            if (e.Polygons.Count == 0) continue;  // só declarada: o chamador já tratou a pendência
            var measured = Geo.SumOfAreas(e.Polygons);
            if (Math.Abs(measured - stated) > Math.Max(0.01, stated * 0.001))
                r.Warnings.Add($"Elemento {e.Id}: área informada pelo programa ({F(stated, 2)} m²) difere da área do contorno extraído ({F(measured, 2)} m²).");
        }
    }

    /// <summary>Altura = cota do ponto mais alto − cota de referência. As duas cotas e suas fontes entram no passo de cálculo.</summary>
    public double? MaxHeight(CalcResult r)
    {
        var points = Usable(ElementRole.PontoMaisAlto, r);
        var withElevation = points.Where(e => e.ElevationM is not null).ToList();
        if (withElevation.Count == 0) { r.Problems.Add("Nenhum ponto mais alto (com cota) classificado no projeto."); return null; }
        if (!Context.ReferenceElevationM.HasValue) { r.Problems.Add("Cota de referência altimétrica não informada pelo profissional."); return null; }
        if (string.IsNullOrWhiteSpace(Context.ReferenceElevationM.Source))
            r.Warnings.Add("Cota de referência sem fonte registrada.");

        var highest = withElevation.OrderByDescending(e => e.ElevationM!.Value).First();
        var height = highest.ElevationM!.Value - Context.ReferenceElevationM.Value!.Value;
        r.Measurements.Add(new Measurement { Name = "Cota do ponto mais alto", Value = highest.ElevationM!.Value, Unit = "m", Origin = ValueOrigin.Medido, ElementIds = new() { highest.Id }, Method = highest.Source });
        r.Measurements.Add(new Measurement { Name = "Cota de referência", Value = Context.ReferenceElevationM.Value!.Value, Unit = "m", Origin = ValueOrigin.Confirmado, Method = Context.ReferenceElevationM.Source });
        r.Steps.Add($"Altura = {F(highest.ElevationM!.Value, 3)} − {F(Context.ReferenceElevationM.Value!.Value, 3)} = {F(height, 3)} m.");
        r.ElementIds.Add(highest.Id);
        return height;
    }

    /// <summary>Despacho pela família da regra; o valor principal do resultado segue a unidade da regra carregada.</summary>
    public CalcResult Compute(string family, ParameterRow row)
    {
        var r = new CalcResult();
        switch (family)
        {
            case "taxa-ocupacao":               TaxaOcupacao(r, row); break;
            case "coeficiente-aproveitamento":  Coeficiente(r, row); break;
            case "taxa-permeabilidade":         Permeabilidade(r, row); break;
            case "recuos":                      Recuos(r); break;
            case "gabarito":                    Gabarito(r); break;
            case "consistencia-areas":          Consistencia(r, row); break;
            default: throw new InvalidOperationException($"Família de cálculo desconhecida: {family}.");
        }
        r.ElementIds.Sort(StringComparer.Ordinal);
        return r;
    }

    // ---- famílias ----------------------------------------------------------------

    private void TaxaOcupacao(CalcResult r, ParameterRow row)
    {
        var (lot, area) = Lot(r, row);
        var proj = Projection(r, lot);
        if (lot is null || proj is null || area is null || area <= 0) return;
        var inside = Geo.Intersect(proj, lot);
        var projArea = Geo.Area(inside);
        r.Value = projArea / area;
        r.Steps.Add($"Projeção dentro do terreno: {F(projArea, 2)} m².");
        r.Steps.Add($"Taxa de ocupação = {F(projArea, 2)} / {F(area.Value, 2)} = {F(r.Value.Value, 4)}.");
    }

    private void Coeficiente(CalcResult r, ParameterRow row)
    {
        var (_, area) = Lot(r, row);
        var comp = Usable(ElementRole.AreaComputavel, r);
        if (comp.Count == 0) { r.Problems.Add("Nenhuma área classificada como computável no projeto."); return; }
        double total = 0;
        // Soma por pavimento com união: duas áreas sobrepostas no mesmo pavimento contariam em dobro.
        foreach (var level in comp.GroupBy(a => a.Level ?? "(sem pavimento)"))
        {
            var withGeometry = level.Where(a => a.Polygons.Count > 0).ToList();
            var sum = Geo.SumOfAreas(withGeometry.SelectMany(a => a.Polygons));
            var union = withGeometry.Count == 0 ? 0 : Geo.Area(Geo.Union(withGeometry.SelectMany(a => a.Polygons)));
            if (sum - union > AreaNoiseM2) r.Problems.Add($"Áreas computáveis sobrepostas no pavimento {level.Key} ({F(sum - union, 2)} m²): a soma contaria duas vezes.");
            var hostAreas = level.Where(a => a.Polygons.Count == 0 && a.HostAreaM2 is not null).Sum(a => a.HostAreaM2!.Value);
            foreach (var h in level.Where(a => a.Polygons.Count == 0 && a.HostAreaM2 is null))
                r.Problems.Add($"Área computável {h.Id} sem contorno nem área informada.");
            var levelTotal = union + hostAreas;
            total += levelTotal;
            r.Steps.Add($"Pavimento {level.Key}: {F(levelTotal, 2)} m² computáveis ({level.Count()} elemento(s)).");
        }
        CheckHostAreas(comp, r);
        r.ElementIds.AddRange(comp.Select(a => a.Id));
        r.Measurements.Add(new Measurement { Name = "Área computável total", Value = total, Unit = "m²", Origin = ValueOrigin.Medido, Method = "Soma das áreas classificadas como computáveis, por pavimento", ElementIds = comp.Select(a => a.Id).ToList() });
        if (area is null || area <= 0) return;
        r.Value = total / area.Value;
        r.Steps.Add($"Coeficiente de aproveitamento = {F(total, 2)} / {F(area.Value, 2)} = {F(r.Value.Value, 4)}.");
    }

    private void Permeabilidade(CalcResult r, ParameterRow row)
    {
        var (lot, area) = Lot(r, row);
        var perm = Usable(ElementRole.Permeavel, r);
        if (perm.Count == 0 || perm.All(p => p.Polygons.Count == 0)) { r.Problems.Add("Nenhuma superfície classificada como permeável no projeto."); return; }
        var union = Geo.Union(PolygonsOf(perm));
        r.ElementIds.AddRange(perm.Select(p => p.Id));
        r.Measurements.Add(new Measurement { Name = "Superfícies permeáveis (união)", Value = Geo.Area(union), Unit = "m²", Origin = ValueOrigin.Medido, Method = "União dos polígonos classificados como permeáveis", ElementIds = perm.Select(p => p.Id).ToList() });
        if (lot is null || area is null || area <= 0) return;
        var outside = Geo.Area(Geo.Difference(union, lot));
        if (outside > AreaNoiseM2) r.Warnings.Add($"{F(outside, 2)} m² de superfície permeável fora do terreno não foram considerados.");
        // Sobreposição permeável × projeção: a superfície coberta pela edificação não é permeável.
        var projections = Snapshot.WithRole(ElementRole.Projecao).Where(p => p.RoleOrigin != ValueOrigin.Inferido).ToList();
        if (projections.Count > 0)
        {
            var overlap = Geo.Area(Geo.Intersect(union, Geo.Union(projections.SelectMany(p => p.Polygons))));
            if (overlap > AreaNoiseM2) r.Warnings.Add($"{F(overlap, 2)} m² de superfície permeável coincidem com a projeção da edificação: confira o enquadramento.");
        }
        var permInside = Geo.Area(Geo.Intersect(union, lot));
        r.Value = permInside / area.Value;
        r.Steps.Add($"Permeável dentro do terreno: {F(permInside, 2)} m².");
        r.Steps.Add($"Taxa de permeabilidade = {F(permInside, 2)} / {F(area.Value, 2)} = {F(r.Value.Value, 4)}.");
    }

    private void Recuos(CalcResult r)
    {
        // Recuos são medidos da projeção até cada divisa; o terreno, quando classificado, vira o
        // contorno de referência.
        PathsD? lot = null;
        if (Snapshot.WithRole(ElementRole.Terreno).Any(t => t.Polygons.Count > 0 && t.RoleOrigin != ValueOrigin.Inferido))
            lot = Geo.Union(PolygonsOf(Snapshot.WithRole(ElementRole.Terreno).Where(t => t.RoleOrigin != ValueOrigin.Inferido)));
        var proj = Projection(r, lot);
        var sides = new (ElementRole Role, string Label)[] { (ElementRole.DivisaFrente, "frente"), (ElementRole.DivisaLateral, "lateral"), (ElementRole.DivisaFundos, "fundos") };
        bool anySide = false;
        foreach (var (role, label) in sides)
        {
            var divisas = Usable(role, r);
            if (divisas.Count == 0)
            {
                if (role == ElementRole.DivisaFrente) r.Problems.Add("Divisa de frente (alinhamento) não classificada no projeto.");
                else r.Warnings.Add($"Nenhuma divisa de {label} classificada: esse lado não foi verificado.");
                continue;
            }
            anySide = true;
            if (proj is null) continue;
            foreach (var divisa in divisas)
            {
                IEnumerable<IReadOnlyList<Point2>> strings = divisa.Lines.Cast<IReadOnlyList<Point2>>()
                    .Concat(divisa.Polygons.Select(p => (IReadOnlyList<Point2>)[.. p.Outer, p.Outer[0]]));
                double dist = double.PositiveInfinity;
                foreach (var s in strings.Where(p => p.Count >= 2)) dist = Math.Min(dist, Geo.MinDistance(proj, s));
                if (double.IsInfinity(dist))
                {
                    r.Problems.Add($"Divisa {divisa.Id} ({label}) sem geometria utilizável.");
                    continue;
                }
                r.Sides.Add((label, dist, new List<string> { divisa.Id }));
                r.ElementIds.Add(divisa.Id);
                r.Measurements.Add(new Measurement { Name = $"Recuo ({label}) até {divisa.Name ?? divisa.Id}", Value = dist, Unit = "m", Origin = ValueOrigin.Medido, Method = "Menor distância entre a projeção e a divisa", ElementIds = new() { divisa.Id } });
                r.Steps.Add($"Recuo {label} (divisa {divisa.Id}): {F(dist, 3)} m.");
            }
        }
        if (!anySide) r.Problems.Add("Nenhuma divisa (frente, laterais, fundos) classificada no projeto.");
        r.Unit = "m";
    }

    private void Gabarito(CalcResult r)
    {
        r.Unit = "m";
        r.Value = MaxHeight(r);
    }

    /// <summary>
    /// Compara cada área declarada (parâmetro do programa ou matrícula/cadastro do terreno no
    /// contexto) com a área medida da geometria de mesmo papel; o valor principal é a pior
    /// divergência relativa encontrada.
    /// </summary>
    private void Consistencia(CalcResult r, ParameterRow row)
    {
        // A área declarada do terreno (matrícula/cadastro do contexto) só é comparada quando a
        // área do terreno foi medida.
        Lot(r, null);
        var measuredLot = r.Measurements.FirstOrDefault(m => m.Name == "Área do terreno medida");
        if (measuredLot is not null && Context.DeclaredLotAreaM2.Value is double dl && dl > 0)
            r.Items.Add(("Área do terreno (declarada × medida)", Math.Abs(measuredLot.Value - dl) / dl, measuredLot.ElementIds));
        // A divergência do terreno já entra como item acima; o achado equivalente de Lot() sai.
        r.Problems.RemoveAll(p => p.StartsWith("Área do terreno medida", StringComparison.Ordinal));
        // Sem contorno de terreno, a comparação do terreno apenas não ocorre.
        r.Problems.Remove("Nenhum contorno de terreno fechado classificado no projeto.");
        foreach (var el in Snapshot.Elements.Where(e => e.RoleOrigin != ValueOrigin.Inferido && e.Polygons.Count > 0))
        {
            if (!el.Properties.TryGetValue("areaDeclaradaM2", out var declaredRaw)) continue;
            if (!double.TryParse(declaredRaw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var declared) || declared <= 0)
            {
                r.Warnings.Add($"Elemento {el.Id}: área declarada \"{declaredRaw}\" não é um número.");
                continue;
            }
            var measured = Geo.SumOfAreas(el.Polygons);
            r.Items.Add(($"{el.Role} {el.Name ?? el.Id} (declarada {F(declared, 2)} × medida {F(measured, 2)} m²)", Math.Abs(measured - declared) / declared, new() { el.Id }));
            r.ElementIds.Add(el.Id);
        }
        if (r.Items.Count == 0)
        {
            r.Problems.Add("Nenhuma área declarada para comparar com a geometria (matrícula/cadastro do terreno ou parâmetro \"área declarada\").");
            return;
        }
        foreach (var it in r.Items) r.Steps.Add($"{it.Label}: diferença de {F(it.Relative * 100, 2)}%.");
        r.Value = r.Items.Max(i => i.Relative);
    }
}
