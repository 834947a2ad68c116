using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>
/// Captura de uma vista do Revit como imagem (<see cref="Document.ExportImage"/>).
///
/// Sem isso, o agente só lê dados do modelo — nunca vê o que construiu, nem o que rende.
/// <para>Exportar imagem não altera o modelo: grava um arquivo temporário que é apagado em seguida.</para>
/// </summary>
internal static class ViewCapture
{
    /// <summary>Estilos de sombreamento aceitos (sobrepõe o da vista, ou "keep").</summary>
    public static readonly string[] DisplayStyles =
        ["keep", "realistic", "shaded", "shaded_edges", "consistent_colors", "hidden_line"];

    /// <summary>Lado da imagem de modelo, em pixels.</summary>
    public const int ModelImageSide = 1024;

    /// <summary>Localiza a vista pedida: pelo nome, pelo id numérico, ou a ativa se não informado.</summary>
    public static View Resolve(Document doc, string? nameOrId)
    {
        View view = nameOrId is null
            ? doc.ActiveView ?? throw new ToolException("Não há vista ativa. Informe a vista em 'view'.")
            : Lookup.View(doc, nameOrId);

        string? problem = Problem(view);
        if (problem is not null)
        {
            throw new ToolException($"{problem} Veja as vistas com list_views.");
        }

        return view;
    }

    /// <summary>Diz por que a vista não serve (ou <c>null</c> se serve): modelo de vista, vista de folha ou de tabela, vista que não dá para exportar.</summary>
    public static string? Problem(View view)
    {
        if (view.IsTemplate)
        {
            return $"'{view.Name}' é um modelo de vista, não uma vista.";
        }

        if (view is ViewSheet || view is ViewSchedule || !IsModelView(view.ViewType))
        {
            return $"A vista '{view.Name}' ({view.ViewType}) não mostra o modelo. Use uma vista 3D, elevação, corte ou planta.";
        }

        if (!view.CanBePrinted)
        {
            return $"A vista '{view.Name}' não pode ser exportada como imagem.";
        }

        return null;
    }

    private static bool IsModelView(ViewType type) => type
        is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation or ViewType.ThreeD
        or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Detail
        or ViewType.Walkthrough;

    /// <summary>Plantas (baixa, de forro, estrutural e de área): vistas de cima.</summary>
    public static bool IsPlan(View view) => view.ViewType
        is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan;

    /// <summary>Descrição do tipo de vista — para o modelo não confundir planta com corte nem elevação.</summary>
    public static string Kind(View view) => view.ViewType switch
    {
        ViewType.CeilingPlan => "reflected ceiling plan",
        ViewType.Elevation => "orthographic elevation",
        ViewType.ThreeD or ViewType.Walkthrough => view is View3D v3d && v3d.IsPerspective ? "perspective 3D view" : "axonometric 3D view",
        ViewType.Section or ViewType.Detail => "orthographic section",
        _ => IsPlan(view) ? "top-down floor plan" : "view",
    };

    /// <summary>Metadados da vista (o que ela mostra e como está configurada).</summary>
    public static Dictionary<string, object?> Info(View view) => new()
    {
        ["id"] = view.Id.Value,
        ["name"] = view.Name,
        ["view_type"] = view.ViewType.ToString(),
        ["perspective"] = view is View3D v3d && v3d.IsPerspective,
        ["display_style"] = view.DisplayStyle.ToString(),
        ["detail_level"] = view.DetailLevel.ToString(),
        ["has_view_template"] = view.ViewTemplateId != ElementId.InvalidElementId,
    };

    /// <summary>
    /// Muda o estilo visual da vista antes de exportar.
    /// Em "keep" (ou estilo desconhecido) não mexe. Se a mudança falhar, fica um aviso e a
    /// captura segue com o estilo atual.
    /// </summary>
    public static void ApplyDisplayStyle(ToolContext ctx, View view, string style)
    {
        DisplayStyle? target = style switch
        {
            "realistic" => DisplayStyle.Realistic,
            "shaded" => DisplayStyle.Shading,
            "shaded_edges" => DisplayStyle.ShadingWithEdges,
            "consistent_colors" => DisplayStyle.FlatColors,
            "hidden_line" => DisplayStyle.HLR,
            _ => null,
        };
        if (target is null || view.DisplayStyle == target.Value)
        {
            return;
        }
        try
        {
            ctx.Transaction("Estilo visual da vista", () => view.DisplayStyle = target.Value);
        }
        catch (Exception ex) when (ex is ToolException or Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Template de vista manda no display style — aí não há o que mudar nem é erro.
            ctx.Warnings.Add(
                $"Não foi possível mudar o estilo visual da vista '{view.Name}' ({ex.Message}). " +
                "Se ela usa um modelo de vista, o estilo é controlado por ele. A captura usou o estilo atual.");
        }
    }

    /// <summary>
    /// Exporta a vista para imagem e lê os bytes de volta. O arquivo e a pasta temporária são
    /// apagados em seguida, de qualquer forma.
    /// </summary>
    /// <param name="pixelWidth">Largura da imagem (a altura segue o formato da vista).</param>
    public static byte[] Export(Document doc, View view, int pixelWidth)
    {
        string folder = Path.Combine(Path.GetTempPath(), "Obmetra", "captura-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);

        try
        {
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(folder, "vista"),
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixelWidth,
                FitDirection = FitDirectionType.Horizontal,
                ImageResolution = ImageResolution.DPI_150,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
            };
            options.SetViewsAndSheets(new List<ElementId> { view.Id });

            doc.ExportImage(options);

            // O Revit nomeia o arquivo pela vista e às vezes acrescenta um sufixo; pega o que for mais recente.
            string? produced = Directory.EnumerateFiles(folder)
                .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();

            if (produced is null)
            {
                throw new ToolException($"O Revit não gerou a imagem da vista '{view.Name}'. Abra a vista uma vez no Revit e tente de novo.");
            }

            return File.ReadAllBytes(produced);
        }
        finally
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch
            {
                // Se a pasta temporária não puder ser apagada, a captura segue assim mesmo.
            }
        }
    }

    /// <summary>
    /// Materiais que aparecem na vista, ordenados pela área (devolvida em metros quadrados).
    /// Varre os elementos de modelo visíveis na vista, soma a área de cada material e conta
    /// em quantos elementos ele aparece.
    /// </summary>
    public static List<Dictionary<string, object?>> MaterialsInView(
        Document doc,
        View view,
        int limit = 15)
    {
        var areas = new Dictionary<long, double>();
        var count = new Dictionary<long, int>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        int scanned = 0;

        // Uma vista de obra real tem milhares de elementos e o GetMaterialIds roda por
        // elemento: o tempo e a contagem são o teto da varredura.
        var collector = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType();
        foreach (var element in collector)
        {
            if (scanned++ >= 6000 || clock.ElapsedMilliseconds > 4000)
            {
                break;
            }

            Category? category = element.Category;
            if (category is null || category.CategoryType != CategoryType.Model)
            {
                continue;
            }

            // Primeiro os materiais do elemento, depois os de pintura.
            foreach (bool fromSolids in new[] { false, true })
            {
                ICollection<ElementId> ids;
                try
                {
                    ids = element.GetMaterialIds(fromSolids);
                }
                catch
                {
                    // Alguns elementos não expõem material algum; seguem sem ele.
                    continue;
                }

                foreach (var matId in ids)
                {
                    double area = 0;
                    try
                    {
                        area = element.GetMaterialArea(matId, fromSolids);
                    }
                    catch
                    {
                        // Área indisponível: contamos a presença mesmo assim.
                    }

                    areas[matId.Value] = areas.TryGetValue(matId.Value, out var a) ? a + area : area;
                    count[matId.Value] = count.TryGetValue(matId.Value, out var c) ? c + 1 : 1;
                }
            }
        }

        var list = new List<Dictionary<string, object?>>();
        foreach (var kv in areas.OrderByDescending(e => e.Value).ThenByDescending(e => count[e.Key]))
        {
            if (list.Count >= limit)
            {
                break;
            }

            if (doc.GetElement(new ElementId(kv.Key)) is not Material material)
            {
                continue;
            }

            var item = new Dictionary<string, object?>
            {
                ["name"] = material.Name,
                ["area_m2"] = Units.SquareFeetToSquareMeters(kv.Value),
                ["elements"] = count[kv.Key],
            };

            if (!string.IsNullOrWhiteSpace(material.MaterialClass))
            {
                item["class"] = material.MaterialClass;
            }

            Color? color = material.Color;
            if (color is not null && color.IsValid)
            {
                item["color"] = $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
            }

            if (material.Transparency > 0)
            {
                item["transparency_pct"] = material.Transparency;
            }

            if (doc.GetElement(material.AppearanceAssetId) is AppearanceAssetElement appearance)
            {
                item["appearance"] = appearance.Name;
            }

            list.Add(item);
        }

        return list;
    }
}
