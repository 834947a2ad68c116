using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Renderiza uma vista do Revit com IA: exporta a vista e manda a imagem ao gerador com o pedido
/// do modelo. A captura enviada é salva e mostrada junto com o resultado.
/// </summary>
public sealed class RenderViewTool : AsyncRevitTool
{
    public override string Name => "render_view";
    public override string DisplayName => "Renderizar vista com IA";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description =>
        "Renderiza uma vista do Revit com IA (a ativa, ou a informada em 'view'): exporta a vista e gera uma imagem realista que mantém o enquadramento e a arquitetura do modelo. " +
        "Numa planta, gera uma planta humanizada; numa vista 3D ou câmera, uma imagem fotorrealista. " +
        "Os arquivos ficam na pasta de renders e o usuário vê o resultado no painel; você também recebe a captura e o render para conferir. " +
        "Cada imagem é cobrada em créditos (R$) e entra no teto do pedido; um render idêntico a um já gerado é reaproveitado sem nova cobrança. Para ajustes num render pronto, use edit_render.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("prompt", S.Str("Descrição da cena EM INGLÊS para o gerador de imagens: materiais e acabamentos, luz e horário, estilo da imagem. Numa planta, descreva os ambientes e seus pisos. Não peça mudanças na arquitetura.")),
        S.Opt("view", S.Str("Nome ou id da vista (padrão: a ativa).")),
        S.Opt("fidelity", S.Str("Fidelidade ao modelo. strict (padrão): mantém a arquitetura exatamente; balanced: pode refinar detalhes; creative: estudo conceitual livre.", RenderPrompt.Fidelities)),
        S.Opt("display_style", S.Str("Estilo visual aplicado à vista antes da captura (Ctrl+Z desfaz). keep (padrão) mantém o atual; realistic costuma dar os melhores resultados em 3D.", ViewCapture.DisplayStyles)),
        S.Opt("aspect_ratio", S.Str("Proporção da imagem. auto (padrão) segue a vista.", new[] { "auto" }.Concat(GeminiModels.AspectRatios).ToArray())),
        S.Opt("resolution", S.Str("Resolução: 1K, 2K ou 4K. Padrão: a das configurações. Resoluções maiores custam mais.", GeminiModels.ImageSizes)),
        S.Opt("variations", S.Int("Quantas versões gerar, de 1 a 4 (padrão 1). Cada uma é cobrada.")),
        S.Opt("style_reference", S.Str("Caminho de uma imagem de referência de clima, cores e estilo (opcional).")),
        S.Opt("force_new", S.Bool("Gera de novo mesmo se um render idêntico já existir; cada imagem é cobrada.")),
        S.Opt("title", S.Str("Nome curto, em português, usado nos arquivos (ex.: \"fachada principal\").")));

    public override async Task<object> ExecuteAsync(AsyncToolContext context, ToolArgs args, CancellationToken cancellationToken)
    {
        PluginSettings settings = context.Settings;
        AiConnection render = RenderSupport.RequireRenderAccess(settings);
        string scene = args.String("prompt");
        string fidelity = RenderSupport.Choice(args, "fidelity", "strict", RenderPrompt.Fidelities);
        string displayStyle = RenderSupport.Choice(args, "display_style", "keep", ViewCapture.DisplayStyles);
        string? aspectRatio = RenderSupport.AspectRatio(args);
        string resolution = RenderSupport.Resolution(args, settings);
        int variations = RenderSupport.Variations(args);
        MeldatraCallScope? taskScope = MeldatraCall.Current;
        if (displayStyle != "keep" && settings.ReadOnlyMode)
        {
            context.Warnings.Add("Modo somente consulta: o estilo visual da vista não foi alterado; a captura usou o estilo atual.");
            displayStyle = "keep";
        }
        string? referencePath = args.OptString("style_reference");
        GeminiInputImage? reference = referencePath is null ? null : RenderSupport.LoadImage(referencePath, "Image 2 — style and mood reference only:");

        Capture capture = await context.RevitAsync(ctx =>
        {
            var view = ViewCapture.Resolve(ctx.Doc, args.OptString("view"));
            ViewCapture.ApplyDisplayStyle(ctx, view, displayStyle);
            return new Capture(ViewCapture.Export(ctx.Doc, view, 2048), ViewCapture.Info(view), ViewCapture.Kind(view),
                ViewCapture.IsPlan(view), ctx.Doc.Title);
        }, cancellationToken).ConfigureAwait(false);
        byte[] captureJpeg = ImageFiles.ToJpeg(capture.Image, 2048, 92);

        string fullPrompt = RenderPrompt.ForView(scene, fidelity, capture.Kind, capture.IsPlan, reference is not null);
        GeminiImageRequest request = new() { Prompt = fullPrompt, AspectRatio = aspectRatio, ImageSize = resolution };
        request.Images.Add(new GeminiInputImage("image/jpeg", captureJpeg, "Image 1 — the Revit view to render:"));
        if (reference is not null) request.Images.Add(reference);

        string folder = RenderSupport.ProjectFolder(settings, capture.ProjectTitle);
        string renderKey = RenderSupport.KeyFor(request, variations);
        if (!args.Bool("force_new") && RenderSupport.TryReuse(folder, renderKey, variations, out RenderHit? hit)
            && RenderSupport.ReuseResult(hit!, variations, new Dictionary<string, object?>
            {
                ["view"] = capture.Info, ["resolution"] = resolution, ["folder"] = folder,
            }) is { } reused)
            return reused;

        var (results, failures) = await RenderSupport.GenerateAsync(render, request, "gemini-nano-banana-2.1", variations, cancellationToken, taskScope).ConfigureAwait(false);

        string baseName = RenderSupport.Stamp() + " - " + RenderSupport.SafeName(args.OptString("title") ?? (capture.IsPlan ? "planta" : "vista"), "render");
        string capturePath = RenderSupport.Unique(Path.Combine(folder, baseName + " - captura.jpg"));
        File.WriteAllBytes(capturePath, captureJpeg);
        List<ToolImage> previews = [new ToolImage("image/jpeg", ImageFiles.ToJpeg(captureJpeg, 768, 80), "Captura da vista enviada à IA (compare para ver se a arquitetura foi mantida):")];
        var files = RenderSupport.SaveResults(results, folder, baseName, previews);
        RenderSupport.Remember(folder, renderKey, RenderSupport.FilesOf(files));
        RenderSupport.WriteInfo(Path.Combine(folder, baseName + " - pedido.txt"),
            ("Projeto", capture.ProjectTitle), ("Tipo de vista", capture.Kind), ("Fidelidade", fidelity),
            ("Resolução", resolution), ("Proporção", aspectRatio ?? "igual à vista"), ("Referência de estilo", referencePath),
            ("Descrição da cena", scene), ("Pedido completo do render", Environment.NewLine + fullPrompt));

        Dictionary<string, object?> data = new()
        {
            ["view"] = capture.Info, ["resolution"] = resolution, ["aspect_ratio"] = aspectRatio ?? "auto (igual à vista)",
            ["fidelity"] = fidelity, ["folder"] = folder, ["capture_file"] = capturePath, ["renders"] = files,
        };
        if (failures.Count > 0) data["failed_variations"] = failures;
        if (results.Select(r => r.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) is { } text) data["render_text"] = text;
        return new ImageToolResult(data, previews);
    }

    private sealed record Capture(byte[] Image, Dictionary<string, object?> Info, string Kind, bool IsPlan, string ProjectTitle);
}
