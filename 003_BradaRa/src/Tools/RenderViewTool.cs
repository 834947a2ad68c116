/*
 * Renders the current AutoCAD view with an image generator. The tool checks render access and
 * parses the arguments, and can apply a display style. It then captures the view inside a CAD
 * context and builds a request holding the prompt, the capture and an optional style image. A
 * stored result for the same request key and variation count is returned without generating when
 * force_new is off. Otherwise the tool generates, saves the capture and the results in the project
 * folder, records them under the key and writes a text file describing the request. It returns the
 * data with the capture preview first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Renderiza a vista do AutoCAD com IA: captura a tela e manda para o gerador de
/// imagens com o pedido do modelo. A captura enviada é salva e mostrada junto com o
/// resultado. <c>fidelity</c> troca o grau de liberdade do gerador: <c>strict</c> (padrão)
/// mantém a arquitetura do desenho; <c>creative</c> trata a captura como estudo conceitual
/// livre, mantendo enquadramento e volumetria.
/// </summary>
public sealed class RenderViewTool : AsyncCadTool
{
    public override string Name => "render_view";
    public override string DisplayName => "Renderizar vista com IA";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description =>
        "Renderiza a vista atual do AutoCAD com IA: captura a tela e gera uma imagem realista que mantém o enquadramento e a arquitetura do desenho. " +
        "Numa planta 2D vista de cima, gera uma planta humanizada; num modelo 3D, uma imagem fotorrealista. " +
        "Para fachadas e cortes desenhados em 2D, informe drawing_kind. " +
        "Os arquivos ficam na pasta de renders e o usuário vê o resultado no painel; você também recebe a captura e o render para conferir. " +
        "Cada imagem é cobrada em créditos (R$) e entra no teto do pedido; um render idêntico a um já gerado é reaproveitado sem nova cobrança. Para ajustes num render pronto, use edit_render.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("prompt", S.Str("Descrição da cena EM INGLÊS para o gerador de imagens: materiais e acabamentos (pisos, paredes, mobiliário, vegetação), luz e horário, estilo da imagem. Numa planta, descreva os ambientes e seus pisos. Não peça mudanças na arquitetura.")),
        S.Opt("drawing_kind", S.Str("O que a vista mostra: auto (padrão: planta se a vista for de cima, senão 3D), plan, elevation, section ou 3d.", ViewCapture.DrawingKinds)),
        S.Opt("fidelity", S.Str("Fidelidade ao desenho. strict (padrão): mantém a arquitetura exatamente; balanced: pode refinar detalhes; creative: estudo conceitual livre, mantendo enquadramento e volumetria.", RenderPrompt.Fidelities)),
        S.Opt("display_style", S.Str("Estilo visual aplicado à vista 3D antes da captura (fica no desenho; o UNDO desfaz). keep (padrão) mantém o atual; realistic costuma dar os melhores resultados em 3D. Ignorado em vistas de cima.", ViewCapture.DisplayStyles)),
        S.Opt("aspect_ratio", S.Str("Proporção da imagem. auto (padrão) segue a tela.", new[] { "auto" }.Concat(GeminiModels.AspectRatios).ToArray())),
        S.Opt("resolution", S.Str("Resolução: 1K, 2K ou 4K. Padrão: a das configurações. Resoluções maiores custam mais.", GeminiModels.ImageSizes)),
        S.Opt("variations", S.Int("Quantas versões gerar, de 1 a 4 (padrão 1). Cada uma é cobrada.")),
        S.Opt("style_reference", S.Str("Caminho de uma imagem de referência de clima, cores e estilo (opcional).")),
        S.Opt("force_new", S.Bool("Gera de novo mesmo se um render idêntico já existir; cada imagem é cobrada.")),
        S.Opt("title", S.Str("Nome curto, em português, usado nos arquivos (ex.: \"planta humanizada térreo\").")));

    public override async Task<object> ExecuteAsync(AsyncCadContext context, ToolArgs args, CancellationToken cancellationToken)
    {
        PluginSettings settings = context.Settings;
        // Render access is resolved before the arguments are read and before the drawing is
        // touched.
        AiConnection render = RenderSupport.RequireRenderAccess(settings);
        string scene = args.String("prompt");
        // Each choice falls back to its default (auto, strict, keep) when the argument is absent.
        string drawingKind = RenderSupport.Choice(args, "drawing_kind", "auto", ViewCapture.DrawingKinds);
        string fidelity = RenderSupport.Choice(args, "fidelity", "strict", RenderPrompt.Fidelities);
        string displayStyle = RenderSupport.Choice(args, "display_style", "keep", ViewCapture.DisplayStyles);
        string? aspectRatio = RenderSupport.AspectRatio(args);
        string resolution = RenderSupport.Resolution(args, settings);
        int variations = RenderSupport.Variations(args);
        bool forceNew = args.Bool("force_new", false);
        // The call scope is read once, before any await, and passed explicitly to GenerateAsync.
        MeldatraCallScope? taskScope = MeldatraCall.Current;

        // Em modo só consulta não se altera o desenho, nem o estilo da tela.
        if (displayStyle != "keep" && settings.ReadOnlyMode)
        {
            // Forcing keep here also makes the flag passed to CadAsync false.
            context.Warnings.Add("Modo somente consulta: o estilo visual da vista não foi alterado; a captura usou o estilo atual.");
            displayStyle = "keep";
        }

        string? referencePath = args.OptString("style_reference");
        // The label says Image 2 because this image is added to the request after the view
        // capture.
        GeminiInputImage? reference = referencePath is null ? null : RenderSupport.LoadImage(referencePath, "Image 2 — style and mood reference only:");

        // The display style is applied before the capture, so the capture shows the new style. The
        // flag after the lambda is true only when a style is applied.
        Capture capture = await context.CadAsync(ctx =>
        {
            ViewCapture.ApplyDisplayStyle(ctx, displayStyle);
            byte[] image = ViewCapture.Capture(ctx.Doc, 2048);
            (string kind, bool isPlan) = ViewCapture.Kind(ctx.Doc, drawingKind);
            return new Capture(image, ViewCapture.Info(ctx.Doc), kind, isPlan);
        }, displayStyle != "keep", cancellationToken).ConfigureAwait(false);
        // These re-encoded bytes are both sent to the generator and saved to disk, so the saved
        // capture is exactly what the generator received.
        byte[] captureJpeg = ImageFiles.ToJpeg(capture.Image, 2048, 92);

        // The prompt is told whether a style reference image accompanies the capture.
        string fullPrompt = RenderPrompt.ForView(scene, fidelity, capture.Kind, capture.IsPlan, reference is not null);
        GeminiImageRequest request = new() { Prompt = fullPrompt, AspectRatio = aspectRatio, ImageSize = resolution };
        request.Images.Add(new GeminiInputImage("image/jpeg", captureJpeg, "Image 1 — the AutoCAD view to render:"));
        if (reference is not null)
            request.Images.Add(reference);

        // A captura da vista decide o resultado, além do texto: trabalho iniciado não é
        // refeito à toa para o mesmo pedido. force_new contorna o reaproveitamento.
        string folder = RenderSupport.ProjectFolder(settings, context.ProjectTitle);
        // KeyFor receives the whole request, images included, plus the variation count. The same
        // text with a different view gives a different key.
        string renderKey = RenderSupport.KeyFor(request, variations);
        // Reuse needs force_new off, a hit from TryReuse and a non-null result from ReuseResult.
        // If any of these fails, the call goes on to generation.
        if (!forceNew && RenderSupport.TryReuse(folder, renderKey, variations, out RenderHit? hit)
            && RenderSupport.ReuseResult(hit!, variations, new Dictionary<string, object?>
            {
                ["view"] = capture.Info,
                ["resolution"] = resolution,
                ["folder"] = folder,
            }) is { } reused)
            return reused;

        (List<GeminiImageResult> results, List<string> failures) = await RenderSupport.GenerateAsync(render, request, "gemini-nano-banana-2.1", variations, cancellationToken, taskScope).ConfigureAwait(false);

        // With no title, a plan becomes Stamp() + " - planta" and any other view Stamp() + " -
        // vista". "render" is handed to SafeName alongside the title.
        string baseName = RenderSupport.Stamp() + " - " + RenderSupport.SafeName(args.OptString("title") ?? (capture.IsPlan ? "planta" : "vista"), "render");
        // Unique keeps an existing file with the same name from being overwritten.
        string capturePath = RenderSupport.Unique(Path.Combine(folder, baseName + " - captura.jpg"));
        // The capture is written only after generation returns, so a failed or cancelled
        // generation leaves no capture file.
        File.WriteAllBytes(capturePath, captureJpeg);

        List<ToolImage> previews = new() { new ToolImage("image/jpeg", ImageFiles.ToJpeg(captureJpeg, 768, 80), "Captura da vista enviada à IA (compare para ver se a arquitetura foi mantida):") };
        // The previews list is handed to SaveResults, and the same list is returned to the model
        // at the end.
        List<Dictionary<string, object>> files = RenderSupport.SaveResults(results, folder, baseName, previews);

        // The key is recorded only after the results are saved, so a later TryReuse refers to
        // files written by this call.
        RenderSupport.Remember(folder, renderKey, RenderSupport.FilesOf(files));

        // The reference path may be null when no style_reference was given.
        RenderSupport.WriteInfo(Path.Combine(folder, baseName + " - pedido.txt"),
            ("Desenho", context.ProjectTitle),
            ("Tipo de vista", capture.Kind),
            ("Fidelidade", fidelity),
            ("Resolução", resolution),
            ("Proporção", aspectRatio ?? "igual à tela"),
            ("Referência de estilo", referencePath),
            ("Descrição da cena", scene),
            ("Pedido completo do render", Environment.NewLine + fullPrompt));

        Dictionary<string, object?> data = new()
        {
            ["view"] = capture.Info,
            ["drawing_kind"] = capture.Kind,
            ["resolution"] = resolution,
            ["aspect_ratio"] = aspectRatio ?? "auto (igual à tela)",
            ["fidelity"] = fidelity,
            ["folder"] = folder,
            ["capture_file"] = capturePath,
            ["renders"] = files,
        };
        // Some variations may have failed while others succeeded. The saved ones are still
        // returned, with the failures listed alongside.
        if (failures.Count > 0)
            data["failed_variations"] = failures;
        // Only the first non-blank text among the results is kept.
        string? text = results.Select(r => r.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        if (text is not null)
            data["render_text"] = text;
        return new ImageToolResult(data, previews);
    }

    /// <summary>
    /// Carries the capture and view details out of the CAD lambda to the async code that builds the
    /// request.
    /// </summary>
    private sealed record Capture(byte[] Image, Dictionary<string, object?> Info, string Kind, bool IsPlan);
}
