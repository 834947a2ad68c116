/*
 * Loads, saves and clones the plugin's JSON preferences, and works out the per-user folders where
 * they, the logs and the history are kept. Each folder path is computed once per process through a
 * Lazy, and computing it first moves or merges the contents of a sibling "BradaRa" folder into the
 * "Obmetra" one. Load converts a settings.json into settings-autocad.json when only the former
 * exists, and Read passes the reasoning level through ReasoningLevels.Normalize after
 * deserializing. Encrypt and Decrypt turn a secret into Base64 DPAPI text bound to the current
 * Windows user, and ResolveAi uses the account token to build the assistant connection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;

namespace BradaRa.Infrastructure;

public sealed class PluginSettings
{
    /// <summary>
    /// Pasta que guarda as imagens geradas no plugin. Em branco, vale a
    /// pasta "Renders" dentro de <see cref="DocumentsFolder"/>.
    /// </summary>
    public string RenderFolder { get; set; } = string.Empty;

    public static string DefaultRenderFolder =>
        Path.Combine(DocumentsFolder, "Renders");

    /// <summary>
    /// A RenderFolder that is empty or only whitespace falls back to the default. Any other value
    /// is trimmed before use.
    /// </summary>
    public string GetRenderFolder() =>
        string.IsNullOrWhiteSpace(RenderFolder) ? DefaultRenderFolder : RenderFolder.Trim();

    /// <summary>
    /// Pasta do plugin dentro dos documentos do usuário. A pasta antiga é trazida para
    /// ela uma vez por processo.
    /// </summary>
    public static string DocumentsFolder => ResolvedDocuments.Value;

    /// <summary>
    /// The Lazy constructor's default mode is thread-safe, so the folder move runs once even when
    /// several threads read DocumentsFolder at the same time.
    /// </summary>
    private static readonly Lazy<string> ResolvedDocuments = new(() =>
    {
        string folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments), "Obmetra");

        // Uma versão muito antiga guardava os projetos em "Documentos do Usuário\BradaRa".
        MoveLegacyFolder(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments), "BradaRa"), folder);

        return folder;
    });

    public static string Folder => ResolvedFolder.Value;

    /// <summary>A renomeação física é tentada uma vez por processo, não a cada chamada.</summary>
    private static readonly Lazy<string> ResolvedFolder = new(() =>
    {
        string folder = Path.Combine(AppDataBase, "Obmetra");
        MoveLegacyFolder(Path.Combine(AppDataBase, "BradaRa"), folder);
        return folder;
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    private static string AppDataBase =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Traz os dados da pasta antiga para a nova.
    /// Pasta destino que já existe recebe o conteúdo da antiga por mesclagem.
    /// </summary>
    internal static void MoveLegacyFolder(string legacy, string folder)
    {
        // Errors that the inner handlers don't catch, such as enumeration failures, are logged and
        // swallowed, so resolving a folder path never throws from here.
        try
        {
            if (!Directory.Exists(legacy)) return;

            if (!Directory.Exists(folder))
            {
                // A move of the whole folder is tried first. An IO or access error falls through
                // to the merge below, which works entry by entry.
                try { Directory.Move(legacy, folder); return; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            MergeInto(legacy, folder);
            // The old folder is deleted only when the merge left it empty. Entries skipped because
            // of name clashes keep it on disk.
            if (!Directory.EnumerateFileSystemEntries(legacy).Any())
                Directory.Delete(legacy);
        }
        catch (Exception ex) { AgentLog.Error("Falha ao trazer os dados da pasta antiga " + legacy, ex); }
    }

    /// <summary>
    /// The merge is recursive. Entries whose name is free in the target are moved, clashing
    /// subfolders are merged in turn, and clashing files stay where they are in the source.
    /// </summary>
    private static void MergeInto(string from, string to)
    {
        Directory.CreateDirectory(to);

        foreach (string dir in Directory.GetDirectories(from))
        {
            string dest = Path.Combine(to, Path.GetFileName(dir));
            if (!Directory.Exists(dest) && !File.Exists(dest))
            {
                try { Directory.Move(dir, dest); continue; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // This point is reached when dest is already a directory or the move failed. A file
            // with the same name blocks the merge of that subfolder.
            if (!File.Exists(dest))
            {
                MergeInto(dir, dest);
                try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        foreach (string file in Directory.GetFiles(from))
        {
            string dest = Path.Combine(to, Path.GetFileName(file));
            if (File.Exists(dest) || Directory.Exists(dest)) continue;
            try { File.Move(file, dest); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The copy leaves the original file in the source. The source folder is therefore
                // not empty afterwards and will not be deleted.
                try { File.Copy(file, dest); }
                catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
                { AgentLog.Error("Falha ao copiar " + file, ex2); }
            }
        }
    }

    /// <summary>
    /// Every path here derives from Folder, so the first access to any of them triggers the folder
    /// migration.
    /// </summary>
    public static string FilePath => Path.Combine(Folder, "settings-autocad.json");
    public static string LogFolder => Path.Combine(Folder, "logs");
    public static string HistoryFolder => Path.Combine(Folder, "historico");
    private static string LegacyFilePath => Path.Combine(Folder, "settings.json");

    public string Level { get; set; } = "auto";
    public long MaxTokens { get; set; } = 16000;
    public bool SaveHistory { get; set; } = true;
    public bool RememberPreviousSessions { get; set; } = true;

    /// <summary>Instruções extras entregues ao assistente.</summary>
    public string ExtraInstructions { get; set; } = string.Empty;
    public bool EnableCodeTool { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ApprovalMode ApprovalMode { get; set; }
    public bool ReadOnlyMode { get; set; }
    public string RenderResolution { get; set; } = "2K";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static PluginSettings Load()
    {
        try
        {
            // The conversion runs only when the new file is missing. The old file stays in place,
            // and its ExtraInstructions are cleared, so they are not carried over.
            if (!File.Exists(FilePath) && File.Exists(LegacyFilePath))
            {
                var legacy = JsonSerializer.Deserialize<PluginSettings>(File.ReadAllText(LegacyFilePath)) ?? new PluginSettings();
                legacy.ExtraInstructions = string.Empty;
                // Save writes to FilePath, so the Read below picks up the converted values.
                legacy.Save();
            }
            return Read(FilePath);
        }
        catch (Exception ex) { AgentLog.Error("Falha ao ler configurações", ex); }
        // A read or parse failure returns defaults, and the caller cannot tell them apart from a
        // real file.
        return new PluginSettings();
    }

    /// <summary>
    /// Lê as preferências numa pasta qualquer.
    /// </summary>
    public static PluginSettings LoadFrom(string folder)
    {
        try { return Read(Path.Combine(folder, "settings-autocad.json")); }
        catch (Exception ex) { AgentLog.Error("Falha ao ler configurações", ex); return new PluginSettings(); }
    }

    private static PluginSettings Read(string path)
    {
        if (!File.Exists(path)) return new PluginSettings();
        // A file containing the JSON literal null also yields defaults through the null-coalescing
        // operator.
        var settings = JsonSerializer.Deserialize<PluginSettings>(File.ReadAllText(path)) ?? new PluginSettings();
        settings.Level = ReasoningLevels.Normalize(settings.Level);
        return settings;
    }

    /// <summary>
    /// Save catches nothing, unlike Load, so IO errors reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>
    /// O assistente do plugin conversa com o servidor da conta.
    /// </summary>
    public AiConnection ResolveAi(out string problem)
    {
        var account = AccountStore.Load();
        string? token = account.GetToken();
        if (token == null)
        {
            problem = "Entre na sua conta Obmetra em Configurações > Conta para usar o assistente.";
            // On failure the return value is null despite its non-nullable type, and problem holds
            // the message to show. On success problem is empty.
            return null!;
        }

        problem = string.Empty;
        return AiConnection.ForAccount(account.GetServerUrl(), token);
    }

    /// <summary>
    /// Guarda a chave com o Windows Data Protection API no perfil do usuário:
    /// não ficar em texto puro no disco é o mínimo de higiene para uma chave paga.
    /// </summary>
    internal static string? Encrypt(string apiKey)
    {
        // Blank input yields null instead of ciphertext. The key is trimmed before encryption, so
        // Decrypt returns the trimmed form.
        if (string.IsNullOrWhiteSpace(apiKey)) return null;
        byte[] cipher = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(apiKey.Trim()), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    internal static string? Decrypt(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return null;
        // Bad Base64, or data protected under another user or machine, throws here. The error is
        // logged and null is returned.
        try
        {
            byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(encrypted), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            string key = System.Text.Encoding.UTF8.GetString(plain);
            // A decrypted value that is empty or only whitespace counts as absent, just like a
            // failed decryption.
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }
        catch (Exception ex) { AgentLog.Error("Falha ao descriptografar a chave da API", ex); return null; }
    }

    /// <summary>
    /// The copy is shallow, but every member is a string, number, bool or enum, so editing the
    /// clone leaves the original unchanged.
    /// </summary>
    public PluginSettings Clone() => (PluginSettings)MemberwiseClone();

    /// <summary>
    /// Only these four settings count. Changing Level, ApprovalMode, ReadOnlyMode, SaveHistory or
    /// the render options returns false. The ordinal comparison makes a change in letter case alone
    /// count as a difference.
    /// </summary>
    public bool AffectsConversation(PluginSettings other) =>
        MaxTokens != other.MaxTokens || EnableCodeTool != other.EnableCodeTool
        || RememberPreviousSessions != other.RememberPreviousSessions
        || !string.Equals(ExtraInstructions, other.ExtraInstructions, StringComparison.Ordinal);
}
