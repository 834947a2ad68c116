/*
 * Keeps the normative module's per-project state on this computer, as JSON under one folder:
 * projetos/{id}/config.json holds the settings (activation, site context, mapping, chosen rules,
 * monitoring and data-sharing consent), projetos/{id}/analises/{run}.json one finished analysis
 * each (with the site context it was run with), and projetos/{id}/correcoes.json the corrections
 * applied to the model. The id is the module project id of the binding, passed through Safe so it
 * is always one plain folder name. Files are written to a temporary name and then moved over the
 * old one, so a crash never leaves half a file; an unreadable file reads as absent.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>Configuração local do módulo num projeto.</summary>
public sealed class NormativeProjectSettings
{
    public string ModuleProjectId { get; set; } = string.Empty;

    /// <summary>Ativado neste projeto; desativar preserva os dados e o histórico.</summary>
    public bool Enabled { get; set; }

    public SiteContext Context { get; set; } = new();
    public ExtractionMapping Mapping { get; set; } = new();

    /// <summary>Regras escolhidas; vazio = nenhuma escolha feita (catálogo inteiro).</summary>
    public List<string> SelectedRules { get; set; } = new();

    /// <summary>Monitoramento de mudanças ligado (desligado por padrão).</summary>
    public bool Monitoring { get; set; }

    /// <summary>Versão da lista de dados enviados que foi autorizada; 0 = sem autorização.</summary>
    public int ConsentVersion { get; set; }
    public DateTimeOffset? ConsentAt { get; set; }
}

/// <summary>Uma análise guardada no histórico local, com o contexto do imóvel usado nela.</summary>
public sealed class StoredRun
{
    public RunInfo Run { get; set; } = new();
    public SiteContext Context { get; set; } = new();

    /// <summary>Calculada neste computador (sem servidor): relatório e observações são só locais.</summary>
    public bool Local { get; set; }
}

/// <summary>Correção assistida aplicada ao modelo.</summary>
public sealed class AppliedCorrection
{
    public DateTimeOffset AppliedAt { get; set; }
    public CorrectionKind Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public List<string> ElementIds { get; set; } = new();
    public string Option { get; set; } = string.Empty;
    public string Before { get; set; } = string.Empty;
    public string After { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public Guid? RunId { get; set; }
}

/// <summary>Estado local por projeto do módulo normativo, em JSON.</summary>
public sealed class NormativeProjectStore
{
    private static readonly object Sync = new();
    private readonly string _folder;

    public NormativeProjectStore(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Pasta do módulo normativo não informada.", nameof(folder));
        _folder = folder;
    }

    /// <summary>
    /// Nome de arquivo seguro para um id: letras, dígitos, '-' e '_' ficam; o resto vira '_'.
    /// Quando algo foi trocado ou cortado, um trecho do hash do id original evita colisões.
    /// </summary>
    public static string Safe(string id)
    {
        id ??= string.Empty;
        var sb = new StringBuilder(id.Length);
        foreach (var c in id)
            sb.Append(c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_' ? c : '_');
        var safe = sb.ToString();
        if (safe.Length > 0 && safe.Length <= 80 && safe == id) return safe;
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..12];
        return (safe.Length > 60 ? safe[..60] : safe) + "-" + hash;
    }

    private string ProjectFolder(string moduleProjectId)
    {
        if (string.IsNullOrWhiteSpace(moduleProjectId))
            throw new ArgumentException("Projeto do módulo não informado.", nameof(moduleProjectId));
        return Path.Combine(_folder, "projetos", Safe(moduleProjectId));
    }

    private string SettingsFile(string id) => Path.Combine(ProjectFolder(id), "config.json");
    private string RunsFolder(string id) => Path.Combine(ProjectFolder(id), "analises");
    private string CorrectionsFile(string id) => Path.Combine(ProjectFolder(id), "correcoes.json");

    /// <summary>Configuração do projeto; null quando nada foi guardado neste computador.</summary>
    public NormativeProjectSettings? LoadSettings(string moduleProjectId)
        => Read<NormativeProjectSettings>(SettingsFile(moduleProjectId));

    public void SaveSettings(NormativeProjectSettings settings)
        => Write(SettingsFile(settings.ModuleProjectId), settings);

    /// <summary>Análises guardadas, da mais recente para a mais antiga.</summary>
    public List<StoredRun> Runs(string moduleProjectId)
    {
        var folder = RunsFolder(moduleProjectId);
        if (!Directory.Exists(folder)) return new List<StoredRun>();
        return Directory.EnumerateFiles(folder, "*.json")
            .Select(Read<StoredRun>)
            .Where(r => r is not null)
            .Select(r => r!)
            .OrderByDescending(r => r.Run.CreatedAt)
            .ToList();
    }

    public StoredRun? FindRun(string moduleProjectId, Guid runId)
        => Read<StoredRun>(Path.Combine(RunsFolder(moduleProjectId), runId.ToString("N") + ".json"));

    /// <summary>Grava (ou substitui) a análise pelo id.</summary>
    public void SaveRun(string moduleProjectId, StoredRun run)
        => Write(Path.Combine(RunsFolder(moduleProjectId), run.Run.Id.ToString("N") + ".json"), run);

    /// <summary>Correções aplicadas, da mais recente para a mais antiga.</summary>
    public List<AppliedCorrection> Corrections(string moduleProjectId)
        => (Read<List<AppliedCorrection>>(CorrectionsFile(moduleProjectId)) ?? new List<AppliedCorrection>())
            .OrderByDescending(c => c.AppliedAt)
            .ToList();

    public void AddCorrection(string moduleProjectId, AppliedCorrection correction)
    {
        lock (Sync)
        {
            var file = CorrectionsFile(moduleProjectId);
            var list = Read<List<AppliedCorrection>>(file) ?? new List<AppliedCorrection>();
            list.Add(correction);
            Write(file, list);
        }
    }

    /// <summary>Apaga tudo o que este computador guarda do projeto.</summary>
    public void Delete(string moduleProjectId)
    {
        lock (Sync)
        {
            var folder = ProjectFolder(moduleProjectId);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }

    private static T? Read<T>(string file) where T : class
    {
        lock (Sync)
        {
            try
            {
                return File.Exists(file)
                    ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), NormativeJson.Compact)
                    : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                AgentLog.Error("Análise normativa: arquivo local ilegível " + file, ex);
                return null;
            }
        }
    }

    private static void Write<T>(string file, T value)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, NormativeJson.Compact));
            File.Move(temp, file, overwrite: true);
        }
    }
}
