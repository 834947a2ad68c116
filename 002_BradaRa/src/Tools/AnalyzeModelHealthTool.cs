/*
 * Runs a fixed series of read-only queries against the open Revit document, such as file size,
 * warnings, CAD imports, images, in-place families, groups, views, curves, patterns, rooms,
 * worksets and, optionally, unused elements. Each section computes counts and, when a count
 * crosses a threshold, appends a Finding with a severity, a detail, a recommendation and sometimes
 * the name of a follow-up clean action. Sections share only the findings list and the stopwatch,
 * so they can be reordered freely. Everything is returned as one nested anonymous object, with
 * findings sorted by severity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace BradaRa.Tools;

// Diagnóstico de "peso" / saúde do modelo: avisos, CADs, imagens, famílias no local,
// grupos, vistas, linhas, padrões, ambientes e não utilizados. Read-only.
// O desempenho do Revit costuma cair por: muitos avisos, CAD importado pesado, muitas
// famílias no local, muitas vistas/pranchas, arquivo muito grande.
public sealed class AnalyzeModelHealthTool : RevitTool
{
    public override string Name => "analyze_model_health";
    public override string DisplayName => "Diagnóstico do modelo";
    /// <summary>
    /// The risk level matches the body, which opens no transaction and never modifies elements.
    /// </summary>
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description =>
        "Diagnóstico de desempenho e \"saúde\" do modelo: tamanho do arquivo, avisos (warnings) " +
        "agrupados por tipo, CADs importados e vinculados, imagens, famílias no local, grupos, " +
        "vistas fora de pranchas, linhas de detalhe, padrões de linha, ambientes com problema e " +
        "elementos não utilizados (purgáveis). Devolve também 'findings': problemas encontrados " +
        "com prioridade e recomendação. Não altera o modelo. Pode levar alguns segundos em modelos grandes.";

    /// <summary>
    /// The only argument is the optional boolean include_unused, read with a default of true in
    /// Execute.
    /// </summary>
    public override Dictionary<string, object> Schema => S.Obj(
        S.Opt("include_unused", S.Bool("Calcula os elementos não utilizados, como o Limpar não utilizados do Revit (padrão true; pode demorar em modelos muito grandes).")));

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        // Started before any query, so elapsedSeconds covers the whole diagnosis, rounded to one
        // decimal.
        var sw = Stopwatch.StartNew();
        var findings = new List<Finding>();

        // ---------- arquivo
        double? sizeMb = null;
        // An unsaved document has an empty PathName, and any file access exception is swallowed;
        // both leave sizeMb null. Dividing by 1048576 converts bytes to MB, so a 157286400-byte
        // file gives 150.0.
        try
        {
            if (!string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName))
                sizeMb = Math.Round(new FileInfo(doc.PathName).Length / 1048576.0, 1);
        }
        catch { }
        // Comparisons with a null sizeMb are false, so no size finding is added when the size is
        // unknown. The 300 check comes first, so a large file gets only the "alta" finding, never
        // both.
        if (sizeMb >= 300)
            findings.Add(new Finding("alta", "Arquivo muito grande", $"{sizeMb} MB em disco.",
                "Siga as recomendações abaixo; considere dividir o projeto em modelos vinculados (ex.: implantação, edifícios, interiores)."));
        else if (sizeMb >= 150)
            findings.Add(new Finding("média", "Arquivo grande", $"{sizeMb} MB em disco.",
                "Limpar não utilizados, remover CADs importados e resolver avisos costuma reduzir bastante."));

        // ---------- contagens rápidas
        int instances = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
        int types = new FilteredElementCollector(doc).WhereElementIsElementType().GetElementCount();

        // ---------- avisos
        var failures = doc.GetWarnings();
        // Warnings are grouped by description text, and only the 15 most frequent groups are kept.
        // Each group carries up to 10 distinct failing element ids, taken across all its warnings.
        // The totals below still use every warning, not just the top 15.
        var warnGroups = failures.GroupBy(w => w.GetDescriptionText())
            .OrderByDescending(g => g.Count()).Take(15)
            .Select(g => new
            {
                text = g.Key,
                count = g.Count(),
                sampleIds = g.SelectMany(w => w.GetFailingElements()).Distinct().Take(10).Select(id => id.Value).ToList()
            }).ToList();
        // At 500 or more warnings the finding is "alta", from 100 to 499 it is "média", and below
        // 100 nothing is added.
        if (failures.Count >= 500)
            findings.Add(new Finding("alta", "Muitos avisos (warnings)", $"{failures.Count} avisos no modelo.",
                "Resolver os tipos mais frequentes (ex.: paredes sobrepostas, ambientes redundantes) reduz o tempo de regeneração. Comece pelos de maior contagem."));
        else if (failures.Count >= 100)
            findings.Add(new Finding("média", "Avisos acumulados", $"{failures.Count} avisos no modelo.",
                "Revise os tipos mais frequentes em Gerenciar > Avisos."));

        // ---------- CADs / imagens / vínculos
        var imports = Collect<ImportInstance>(doc);
        // A single ImportInstance collection is split by IsLinked. Linked CAD is only counted,
        // while imports produce a finding: "alta" from 5 imports, "média" for 1 to 4.
        var cadImports = imports.Where(i => !i.IsLinked).ToList();
        var cadLinks = imports.Where(i => i.IsLinked).ToList();
        if (cadImports.Count > 0)
            findings.Add(new Finding(cadImports.Count >= 5 ? "alta" : "média", "CADs importados",
                $"{cadImports.Count} arquivo(s) CAD importado(s) (copiados para dentro do modelo).",
                "Prefira VINCULAR o CAD em vez de importar: importações trazem camadas, padrões de linha e geometria que pesam o arquivo. Apague os que não são mais necessários.", "delete_imported_cad"));

        // Revit links are only counted for the report and never produce a finding.
        int linkCount = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount();
        int imageCount = new FilteredElementCollector(doc).OfClass(typeof(ImageInstance)).GetElementCount();
        // Ten or more raster or PDF images add a low-severity finding.
        if (imageCount >= 10)
            findings.Add(new Finding("baixa", "Muitas imagens", $"{imageCount} imagens raster/PDF inseridas.",
                "Remova imagens de referência que não são mais usadas."));

        // ---------- famílias no local / grupos
        var families = Collect<Family>(doc);
        var inPlace = families.Where(f => f.IsInPlace).ToList();
        // Twenty or more in-place families add a "média" finding, and the report lists up to 20 of
        // their names.
        if (inPlace.Count >= 20)
            findings.Add(new Finding("média", "Muitas famílias no local", $"{inPlace.Count} famílias modeladas no local.",
                "Famílias no local recalculam junto com o modelo. Quando um elemento se repete, transforme-o numa família carregável."));

        var groups = Collect<Group>(doc);
        // Groups are ranked by member count, and only the top 5 are kept. Only the largest is
        // tested against 500, and the Count check covers a model with no groups.
        var groupSummary = groups
            .Select(g => new { id = g.Id.Value, name = g.Name, members = g.GetMemberIds().Count })
            .OrderByDescending(g => g.members).Take(5).ToList();
        if (groupSummary.Count > 0 && groupSummary[0].members >= 500)
            findings.Add(new Finding("média", "Grupos muito grandes",
                $"O maior grupo tem {groupSummary[0].members} elementos.",
                "Grupos grandes deixam a edição lenta. Considere desagrupar ou usar vínculos para conjuntos repetidos."));

        // ---------- vistas e pranchas
        var views = Collect<View>(doc);
        var templates = views.Where(v => v.IsTemplate).ToList();
        // Templates, sheets and browser or internal view types are excluded. This keeps sheets
        // from being reported as views missing from a sheet; sheets are counted separately.
        var realViews = views.Where(v => !v.IsTemplate && v.ViewType is not (ViewType.Undefined
            or ViewType.DrawingSheet or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal)).ToList();
        // Schedules sit on sheets through ScheduleSheetInstance rather than Viewport, so both ids
        // go into one set. A view placed on several sheets is still counted once.
        var onSheets = new HashSet<ElementId>(
            Collect<Viewport>(doc).Select(vp => vp.ViewId));
        foreach (var sched in Collect<ScheduleSheetInstance>(doc)) onSheets.Add(sched.ScheduleId);
        // A view counts as unsheeted when its id is in neither source. At 200 or more such views a
        // finding is added.
        var unsheeted = realViews.Where(v => !onSheets.Contains(v.Id)).ToList();

        int sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount();
        if (unsheeted.Count >= 200)
            findings.Add(new Finding("média", "Muitas vistas fora de pranchas", $"{unsheeted.Count} vistas/tabelas não estão em nenhuma prancha.",
                "Apague vistas de trabalho antigas que não são mais usadas."));

        // ---------- linhas de detalhe
        var curves = Collect<CurveElement>(doc);
        // Only detail and model curves are counted; other CurveElement kinds are ignored. The
        // threshold applies to the sum, so 15000 detail lines plus 5000 model lines reaches 20000.
        int detailLines = curves.Count(c => c.CurveElementType == CurveElementType.DetailCurve);
        int modelLines = curves.Count(c => c.CurveElementType == CurveElementType.ModelCurve);
        if (detailLines + modelLines >= 20000)
            findings.Add(new Finding("média", "Excesso de linhas", $"{detailLines} linhas de detalhe e {modelLines} linhas de modelo.",
                "Costuma ser CAD explodido. Substitua por vínculos de CAD ou componentes de detalhe."));

        // Fill patterns and materials are only reported. Line patterns alone have a threshold, at
        // 300.
        int linePatterns = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).GetElementCount();
        int fillPatterns = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).GetElementCount();
        int materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount();
        if (linePatterns >= 300)
            findings.Add(new Finding("média", "Padrões de linha em excesso", $"{linePatterns} padrões de linha.",
                "Normalmente vêm de CADs importados. Remova os não utilizados (a limpeza segura cuida dos que não estão em uso)."));

        // ---------- ambientes
        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().OfType<Room>().ToList();
        // A room with no Location is unplaced. A placed room with zero or negative area is
        // unenclosed, so each room falls into at most one of these counts.
        int unplaced = rooms.Count(r => r.Location == null);
        int unenclosed = rooms.Count(r => r.Location != null && r.Area <= 0);
        if (unplaced > 0)
            findings.Add(new Finding("baixa", "Ambientes não colocados", $"{unplaced} ambiente(s) existem na lista mas não estão no modelo.",
                "Podem ser removidos com a limpeza segura.", "delete_unplaced_rooms"));
        if (unenclosed > 0)
            findings.Add(new Finding("baixa", "Ambientes não fechados", $"{unenclosed} ambiente(s) sem contorno fechado (área zero).",
                "Feche o contorno com paredes ou linhas separadoras de ambiente, ou apague esses ambientes."));

        // ---------- extras
        int designOptions = new FilteredElementCollector(doc).OfClass(typeof(DesignOption)).GetElementCount();
        // Worksets are counted only for workshared documents, and only user worksets; otherwise
        // the count is 0.
        int worksets = doc.IsWorkshared ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().Count : 0;

        object unused = null;
        // When this is false, no purge finding is added and "unused" stays null in the output.
        if (args.Bool("include_unused", true))
        {
            // An empty category set is passed. The per-kind breakdown is delegated to
            // CleanModelTool.GroupByKind, with 15 as its argument.
            var ids = doc.GetUnusedElements(new HashSet<ElementId>());
            unused = new { total = ids.Count, by_kind = CleanModelTool.GroupByKind(doc, ids, 15) };
            // At 200 or more unused elements the finding is "média", and from 1 to 199 it is
            // "baixa". Both point to purge_unused.
            if (ids.Count >= 200)
                findings.Add(new Finding("média", "Muitos elementos não utilizados", $"{ids.Count} famílias, tipos, materiais e outros elementos sem uso.",
                    "Rode a limpeza segura (equivale ao Limpar não utilizados do Revit).", "purge_unused"));
            else if (ids.Count > 0)
                findings.Add(new Finding("baixa", "Elementos não utilizados", $"{ids.Count} elementos sem uso.",
                    "A limpeza segura remove esses itens.", "purge_unused"));
        }

        // Lists in the output are capped: 20 CAD imports and 20 in-place family names. The owner
        // view name is looked up only for view-specific imports and may be null. OrderBy is
        // stable, so findings of equal severity keep the order of the sections above.
        return new
        {
            document = new { title = doc.Title, path = string.IsNullOrEmpty(doc.PathName) ? "(não salvo)" : doc.PathName, sizeMb, isWorkshared = doc.IsWorkshared, worksets },
            counts = new
            {
                elementInstances = instances, elementTypes = types, families = families.Count,
                materials = materials, linePatterns = linePatterns, fillPatterns = fillPatterns,
                designOptions, links = linkCount, images = imageCount
            },
            warnings = new { total = failures.Count, byType = warnGroups },
            imports = new
            {
                cadImports = cadImports.Count, cadLinks = cadLinks.Count,
                files = cadImports.Take(20).Select(i => new
                {
                    id = i.Id.Value,
                    name = i.Category?.Name ?? i.Name,
                    viewSpecific = i.ViewSpecific,
                    ownerView = i.ViewSpecific ? doc.GetElement(i.OwnerViewId)?.Name : null
                }).Cast<object>().ToList()
            },
            families = new
            {
                inPlace = inPlace.Count,
                inPlaceNames = inPlace.Take(20).Select(f => f.Name).ToList()
            },
            groups = new
            {
                count = groups.Count,
                largest5 = groupSummary
            },
            views = new
            {
                total = realViews.Count,
                unsheeted = unsheeted.Count,
                sheets,
                templates = templates.Count,
                byType = realViews.GroupBy(v => v.ViewType.ToString()).ToDictionary(g => g.Key, g => g.Count())
            },
            detail = new { detailLines, modelLines },
            rooms = new { placed = rooms.Count - unplaced, unplaced, unenclosed },
            unused,
            findings = findings.OrderBy(f => f.Order).ToList(),
            elapsedSeconds = Math.Round(sw.Elapsed.TotalSeconds, 1)
        };
    }

    /// <summary>
    /// Filters by the class of T, casts, and materializes the result. The list can then be counted
    /// and enumerated several times without re-running the collector.
    /// </summary>
    private static List<T> Collect<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    /// <summary>
    /// An immutable record of one problem. CleanAction names a follow-up tool, such as
    /// purge_unused, or is null when there is none.
    /// </summary>
    private sealed class Finding
    {
        public Finding(string severity, string item, string detail, string recommendation, string cleanAction = null)
        {
            Severity = severity; Item = item; Detail = detail; Recommendation = recommendation; CleanAction = cleanAction;
        }
        public string Severity { get; }
        public string Item { get; }
        public string Detail { get; }
        public string Recommendation { get; }
        public string CleanAction { get; }
        /// <summary>
        /// Maps "alta" to 0 and "média" to 1. "baixa" and any other string map to 2, so they sort
        /// last.
        /// </summary>
        internal int Order => Severity == "alta" ? 0 : Severity == "média" ? 1 : 2;
    }
}
