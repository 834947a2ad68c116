using System.Collections.Generic;
using BradaRa.Agent;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Fotografa uma vista do Revit para o agente VER o que ela mostra.
///
/// O agente já lê os dados do modelo; o que faltava era ver o próprio resultado.
/// A imagem volta junto com os metadados da vista e os materiais que aparecem nela.
/// </summary>
public sealed class CaptureViewTool : RevitTool
{
    public override string Name => "capture_view";
    public override string DisplayName => "Capturar imagem da vista";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description =>
        "Tira uma \"foto\" de uma vista do Revit para você VER como ela está: enquadramento, estilo " +
        "visual e o que aparece. Devolve a imagem, os dados da vista e os materiais mais presentes " +
        "nela (nome, cor, área), úteis para descrever a cena num render. Use antes de render_view " +
        "para conferir a vista, ou para verificar visualmente o que você modelou. Não altera o modelo.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Opt("view", S.Str("Nome ou id da vista. Padrão: a vista ativa.")),
        S.Opt("include_materials", S.Bool("Lista os materiais visíveis na vista (padrão true).")));

    public override object? Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var view = ViewCapture.Resolve(doc, args.OptString("view"));

        byte[] bytes = ViewCapture.Export(doc, view, 1600);
        var (width, height) = ImageFiles.Size(bytes);

        var extra = new Dictionary<string, object?>
        {
            ["view"] = ViewCapture.Info(view),
            ["image_px"] = new[] { width, height },
        };
        if (args.Bool("include_materials", true))
        {
            extra["materials_in_view"] = ViewCapture.MaterialsInView(doc, view);
        }

        byte[] model = ImageFiles.ToJpeg(bytes, 1024, 80);

        return new ImageToolResult(extra, [new ToolImage(
            "image/jpeg",
            model,
            $"Captura da vista \"{view.Name}\":",
            null,
            false)]);
    }
}
