using System.Runtime.ExceptionServices;
using System.Text;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// Partes comuns das ferramentas de geração de imagem: validar os parâmetros, montar o pedido, falar com
/// o Gemini em paralelo, conferir se a imagem já foi feita antes (histórico de cada pasta), salvar os
/// arquivos e devolver a imagem de volta para a IA analisar.
///
/// Toda imagem salva fica registrada no histórico da própria pasta de destino (<see cref="RenderIndex"/>).
/// Antes de cobrar de novo, consulta-se esse histórico: se já existe uma imagem gerada para exatamente o
/// mesmo pedido (mesmas imagens, mesmo texto, mesma proporção, mesma resolução e mesmo número de
/// variações), ela é reaproveitada e nada é cobrado, a menos que o usuário force uma nova geração.
/// </summary>
internal static class RenderSupport
{
    /// <summary>Lado da imagem enviada de volta para o modelo.</summary>
    public const int ModelImageSide = 1024;

    /// <summary>Sufixo com que se identifica a captura de tela enviada ao modelo.</summary>
    public const string CaptureSuffix = " - captura.jpg";

    /// <summary>Descrição do parâmetro <c>force_new</c>: gerar de novo, sem reaproveitar.</summary>
    public const string ForceNewDescription = "Gera de novo mesmo se um render idêntico já existir; cada imagem é cobrada.";

    /// <summary>Texto da ferramenta <c>edit_render</c> no catálogo.</summary>
    public const string EditDescription = "Ajusta uma imagem já renderizada com IA, mudando só o que for pedido: céu, horário e luz, vegetação, pessoas, carros, mobiliário, um material específico... O resto da imagem é mantido. Use o caminho de um arquivo devolvido por render_view ou edit_render (ou uma imagem indicada pelo usuário). O novo arquivo fica na mesma pasta. Cada imagem gerada é cobrada em créditos (R$) e entra no teto do pedido. Um ajuste idêntico a um já feito reaproveita o arquivo sem nova cobrança.";

    /// <summary>
    /// Conexão a usar para <b>gerar</b> imagens. Sem ela, a ferramenta para aqui com a explicação.
    /// </summary>
    public static AiConnection RequireRenderAccess(PluginSettings settings)
    {
        var connection = settings.ResolveAi(out var problem);
        if (connection is null)
            throw new ToolException("Não dá para renderizar: " + problem + " Explique isso ao usuário.");
        return connection;
    }

    public static string Choice(ToolArgs args, string name, string defaultValue, string[] allowed)
    {
        var value = (args.OptString(name) ?? defaultValue).Trim().ToLowerInvariant();
        if (Array.IndexOf(allowed, value) < 0)
            throw new ToolException($"'{name}' inválido: '{value}'. Use um destes: {string.Join(", ", allowed)}.");
        return value;
    }

    public static string? AspectRatio(ToolArgs args)
    {
        var value = args.OptString("aspect_ratio");
        if (value is null || value.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return null;
        if (Array.IndexOf(GeminiModels.AspectRatios, value) < 0)
            throw new ToolException($"'aspect_ratio' inválido: '{value}'. Use auto ou um destes: {string.Join(", ", GeminiModels.AspectRatios)}.");
        return value;
    }

    public static string Resolution(ToolArgs args, PluginSettings settings)
    {
        var value = (args.OptString("resolution") ?? settings.RenderResolution ?? "2K").Trim().ToUpperInvariant();
        if (Array.IndexOf(GeminiModels.ImageSizes, value) < 0)
            throw new ToolException($"'resolution' inválida: '{value}'. Use 1K, 2K ou 4K.");
        return value;
    }

    public static int Variations(ToolArgs args) => Math.Max(1, Math.Min(4, args.Int("variations", 1)));

    public static GeminiInputImage LoadImage(string path, string label)
    {
        path = path.Trim().Trim('"');
        if (!File.Exists(path))
            throw new ToolException("Arquivo de imagem não encontrado: " + path);
        var data = File.ReadAllBytes(path);
        var mimeType = global::BradaRa.Infrastructure.ImageFiles.DetectMimeType(data)
            ?? throw new ToolException("O arquivo não é uma imagem PNG, JPEG ou WebP: " + path);
        if (data.Length > 6 * 1024 * 1024 || mimeType == "image/gif")
        {
            data = global::BradaRa.Infrastructure.ImageFiles.ToJpeg(data, 2048, 90);
            mimeType = "image/jpeg";
        }
        return new GeminiInputImage(mimeType, data, label);
    }

    public static async Task<(List<GeminiImageResult> Results, List<string> Failed)> GenerateAsync(
        AiConnection connection, GeminiImageRequest request, string model, int variations, CancellationToken cancellationToken, MeldatraCallScope? scope = null)
    {
        var restore = scope is not null && !ReferenceEquals(MeldatraCall.Current, scope) ? MeldatraCall.Begin(scope) : null;
        try
        {
            using var client = connection.CreateGeminiClient();
            var tasks = Enumerable.Range(0, variations)
                .Select(_ => client.GenerateAsync(request, model, cancellationToken))
                .ToArray();
            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch
            {
                // As falhas ficam em cada tarefa e viram a lista de "falhas" abaixo.
            }
            cancellationToken.ThrowIfCancellationRequested();
            var results = tasks.Where(t => t.Status == TaskStatus.RanToCompletion).Select(t => t.Result).ToList();
            var failures = tasks.Where(t => t.IsFaulted).Select(t => t.Exception!.GetBaseException()).ToList();
            if (results.Count == 0)
            {
                if (failures.Count > 0)
                    ExceptionDispatchInfo.Capture(failures[0]).Throw();
                throw new OperationCanceledException(cancellationToken);
            }
            return (results, failures.Select(e => e.Message).Distinct().ToList());
        }
        finally
        {
            restore?.Dispose();
        }
    }

    public static string FolderFor(PluginSettings settings, string projectTitle)
    {
        var name = projectTitle.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)
            ? projectTitle[..^4] : projectTitle;
        return Path.Combine(settings.GetRenderFolder(), SafeName(name, "Projeto"));
    }

    public static string ProjectFolder(PluginSettings settings, string projectTitle) =>
        EnsureFolder(FolderFor(settings, projectTitle));

    public static string EnsureFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception ex)
        {
            throw new ToolException(
                $"Não foi possível criar a pasta dos renders ({folder}): {ex.Message}. " +
                "Escolha outra pasta em Configurações > Renderização.");
        }
    }

    public static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HHmmss");

    public static string SafeName(string text, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder();
        foreach (var c in text.Trim())
            builder.Append(Array.IndexOf(invalid, c) >= 0 ? ' ' : c);
        var cleaned = string.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length > 60)
            cleaned = cleaned[..60].TrimEnd();
        return cleaned.Length > 0 ? cleaned : fallback;
    }

    public static string Unique(string path)
    {
        if (!File.Exists(path))
            return path;
        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(directory, $"{name} ({i}){ext}");
            if (!File.Exists(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Grava os resultados (com sufixo " 1", " 2"... quando há mais de um), acumula as imagens para o
    /// modelo e devolve a lista de itens do relatório.
    /// </summary>
    public static List<Dictionary<string, object?>> SaveResults(
        List<GeminiImageResult> results, string folder, string baseName, List<BradaRa.Agent.ToolImage> images)
    {
        var renders = new List<Dictionary<string, object?>>();
        for (var i = 0; i < results.Count; i++)
        {
            var result = results[i];
            var suffix = results.Count > 1 ? $" {i + 1}" : string.Empty;
            var path = Unique(Path.Combine(folder, baseName + suffix + global::BradaRa.Infrastructure.ImageFiles.Extension(result.MimeType)));
            File.WriteAllBytes(path, result.Data);
            var entry = new Dictionary<string, object?> { ["file"] = path };
            renders.Add(entry);
            try
            {
                var (width, height) = global::BradaRa.Infrastructure.ImageFiles.Size(result.Data);
                entry["width_px"] = width;
                entry["height_px"] = height;
                images.Add(new BradaRa.Agent.ToolImage(
                    "image/jpeg", global::BradaRa.Infrastructure.ImageFiles.ToJpeg(result.Data, ModelImageSide, 82), $"Resultado{suffix} ({Path.GetFileName(path)}):", path, true));
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException)
            {
                AgentLog.Error("Falha ao ler a imagem gerada " + path, ex);
                entry["preview"] = "não foi possível ler a imagem (" + result.MimeType + ") para pré-visualizar; o arquivo foi salvo normalmente.";
            }
        }
        return renders;
    }

    public static void WriteInfo(string path, params IEnumerable<(string Label, string? Value)> lines)
    {
        try
        {
            var builder = new StringBuilder();
            foreach (var (label, value) in lines)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    builder.AppendLine($"{label}: {value}");
            }
            File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao salvar o arquivo de informações do render", ex);
        }
    }

    /// <summary>Chave do pedido da imagem: exatamente o que determina o conteúdo dela e quanto custa.</summary>
    public static string KeyFor(GeminiImageRequest request, int variations) =>
        RenderKey.For(request.Images.Select(i => i.Data), request.Prompt, request.AspectRatio, request.ImageSize, variations);

    /// <summary>
    /// Procura um render idêntico no histórico da pasta informada. Só vale quando há registrados ao menos
    /// tantos arquivos quanto as variações pedidas.
    /// </summary>
    public static bool TryReuse(string folder, string key, int variations, out RenderHit? hit)
    {
        hit = new RenderIndex(folder).Find(key);
        return hit is not null && hit.Files.Count >= variations;
    }

    /// <summary>Registra o que acabou de ser salvo, para um pedido igual poder reaproveitar.</summary>
    public static void Remember(string folder, string key, IReadOnlyList<string> files) =>
        new RenderIndex(folder).Add(key, files);

    /// <summary>Arquivos dos itens de <see cref="SaveResults"/>, na mesma ordem.</summary>
    public static IReadOnlyList<string> FilesOf(List<Dictionary<string, object?>> renders) =>
        renders.Select(r => r["file"] as string).Where(f => !string.IsNullOrEmpty(f)).Select(f => f!).ToList();

    /// <summary>
    /// Monta o resultado reaproveitado: as imagens que estão na pasta, do jeito que <see cref="SaveResults"/>
    /// faria (mesmo pré-processamento para o modelo), sem nada novo escrito. Null quando nenhuma das
    /// referenciadas pôde ser lida (e aí a ferramenta gera de verdade).
    /// </summary>
    public static ImageToolResult? ReuseResult(
        RenderHit hit, int variations, Dictionary<string, object?> data)
    {
        var images = new List<BradaRa.Agent.ToolImage>();
        var renders = new List<Dictionary<string, object?>>();
        var files = hit.Files.Take(Math.Max(1, variations)).ToList();
        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var entry = new Dictionary<string, object?> { ["file"] = file };
            renders.Add(entry);
            try
            {
                var original = File.ReadAllBytes(file);
                images.Add(new BradaRa.Agent.ToolImage(
                    "image/jpeg", global::BradaRa.Infrastructure.ImageFiles.ToJpeg(original, ModelImageSide, 82),
                    $"Resultado{(files.Count > 1 ? " " + (i + 1) : string.Empty)} ({Path.GetFileName(file)}):", file, true));
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or InvalidOperationException)
            {
                // Continua com os outros arquivos.
                AgentLog.Error("Falha ao ler o render reaproveitado " + file, ex);
            }
        }
        if (images.Count == 0)
            return null;
        data["renders"] = renders;
        data["reaproveitado"] = $"Render idêntico gerado em {hit.At:dd/MM HH:mm}; nada foi cobrado. " +
                                "Avise o usuário e ofereça gerar de novo (force_new) se ele quiser outra versão.";
        return new ImageToolResult(data, images);
    }

    // ------------------------------- edit_render -------------------------------

    /// <summary>Parâmetros da ferramenta <c>edit_render</c>.</summary>
    public static Dictionary<string, object?> EditSchema => S.Obj(
        S.Req("image", S.Str("Caminho do arquivo de imagem a ajustar.")),
        S.Req("instruction", S.Str("O que mudar, EM INGLÊS e de forma específica (ex.: \"Make it a cloudy late afternoon with warm interior lights on\").")),
        S.Opt("resolution", S.Str("Resolução: 1K, 2K ou 4K. Padrão: a das configurações.", GeminiModels.ImageSizes)),
        S.Opt("aspect_ratio", S.Str("Proporção. auto (padrão) mantém a da imagem.", new[] { "auto" }.Concat(GeminiModels.AspectRatios).ToArray())),
        S.Opt("variations", S.Int("Quantas versões gerar, de 1 a 4 (padrão 1). Cada uma é cobrada.")),
        S.Opt("reference_image", S.Str("Caminho de uma imagem de referência para o que a instrução menciona (opcional).")),
        S.Opt("force_new", S.Bool(ForceNewDescription)));

    public static async Task<object> EditAsync(PluginSettings settings, ToolArgs args, CancellationToken cancellationToken)
    {
        var connection = RequireRenderAccess(settings);
        var sourcePath = args.String("image").Trim().Trim('"');
        var instruction = args.String("instruction");
        var aspectRatio = AspectRatio(args);
        var resolution = Resolution(args, settings);
        var variations = Variations(args);
        var referencePath = args.OptString("reference_image");
        var forceNew = args.Bool("force_new", false);
        var scope = MeldatraCall.Current;

        var source = LoadImage(sourcePath, "Image 1 — the rendering to edit:");
        var reference = referencePath is null ? null : LoadImage(referencePath, "Image 2 — reference:");
        var prompt = RenderPrompt.ForEdit(instruction, reference is not null);

        var request = new GeminiImageRequest { Prompt = prompt, AspectRatio = aspectRatio, ImageSize = resolution };
        request.Images.Add(source);
        if (reference is not null)
            request.Images.Add(reference);

        var key = KeyFor(request, variations);
        var folder = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? settings.GetRenderFolder();

        // Ajustar a MESMA imagem do mesmo jeito (na pasta dela) não precisa cobrar de novo.
        if (!forceNew && TryReuse(folder, key, variations, out var hit)
            && ReuseResult(hit!, variations, new Dictionary<string, object?>
            {
                ["source"] = sourcePath,
                ["resolution"] = resolution,
                ["folder"] = folder
            }) is { } reused)
            return reused;

        var (results, failed) = await GenerateAsync(connection, request, "gemini-nano-banana-2.1", variations, cancellationToken, scope).ConfigureAwait(false);

        var outputFolder = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? settings.GetRenderFolder();
        var baseName = Stamp() + " - ajuste";
        var images = new List<BradaRa.Agent.ToolImage>();
        List<Dictionary<string, object?>> renders;
        try
        {
            renders = SaveResults(results, outputFolder, baseName, images);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            outputFolder = EnsureFolder(settings.GetRenderFolder());
            images.Clear();
            renders = SaveResults(results, outputFolder, baseName, images);
        }
        Remember(outputFolder, key, FilesOf(renders));
        WriteInfo(Path.Combine(outputFolder, baseName + " - pedido.txt"),
        [
            ("Imagem original", sourcePath),
            ("Resolução", resolution),
            ("Referência", referencePath),
            ("Ajuste pedido", instruction)
        ]);

        var data = new Dictionary<string, object?>
        {
            ["source"] = sourcePath,
            ["resolution"] = resolution,
            ["folder"] = outputFolder,
            ["renders"] = renders
        };
        if (failed.Count > 0)
            data["failed_variations"] = failed;
        var text = results.Select(r => r.Text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        if (text is not null)
            data["render_text"] = text;

        return new ImageToolResult(data, images);
    }
}
