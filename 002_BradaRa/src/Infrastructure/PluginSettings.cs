/*
 * Keeps the user's settings in a JSON file and resolves the folders the plugin stores data in.
 * Folder and DocumentsFolder are computed once per process through Lazy. The first access merges
 * the legacy folder into the current one before the path is returned, so touching any path built
 * on Folder triggers that migration. Load copies a legacy settings file into place when the
 * current one is missing, then Read deserializes it and normalizes Level; any failure yields
 * defaults. The type also wraps API keys with per-user Windows data protection and builds the AI
 * connection from the stored account.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BradaRa.Agent;
using BradaRa.Agent.Account;

namespace BradaRa.Infrastructure
{
    public sealed class PluginSettings
    {
        /// <summary>
        /// Initializers double as defaults: a property absent from the JSON file keeps this value
        /// after deserialization.
        /// </summary>
        public string Level { get; set; } = "auto";

        public long MaxTokens { get; set; } = 16000;

        public bool SaveHistory { get; set; } = true;

        public bool RememberPreviousSessions { get; set; } = true;

        public string ExtraInstructions { get; set; } = string.Empty;

        public bool EnableCodeTool { get; set; }

        public string RenderResolution { get; set; } = "2K";

        public string RenderFolder { get; set; } = string.Empty;

        // Pasta padrão das renders: subpasta "Renders" da pasta de documentos.
        public static string DefaultRenderFolder
            => Path.Combine(DocumentsFolder, "Renders");

        // Pasta onde as imagens geradas são salvas: a personalizada nas configurações ou, por
        // padrão, DefaultRenderFolder.
        public string GetRenderFolder()
            => !string.IsNullOrWhiteSpace(RenderFolder)
                ? RenderFolder.Trim()
                : DefaultRenderFolder;

        /// <summary>
        /// Written to the file as the enum member's name rather than its number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ApprovalMode ApprovalMode { get; set; }

        public bool ReadOnlyMode { get; set; }

        public static string DocumentsFolder => ResolvedDocuments.Value;

        public static string Folder => ResolvedFolder.Value;

        // Pastas de dados; na primeira leitura trazem o conteúdo das pastas de versões antigas.
        private static readonly Lazy<string> ResolvedDocuments = new Lazy<string>(() =>
        {
            var appRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Obmetra");
            MoveLegacyFolder(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BradaRa"),
                appRootFolder);
            return appRootFolder;
        });

        private static readonly Lazy<string> ResolvedFolder = new Lazy<string>(() =>
        {
            var appUserData = Path.Combine(AppDataBase, "Obmetra");
            MoveLegacyFolder(Path.Combine(AppDataBase, "BradaRa"), appUserData);
            return appUserData;
        });

        private static string AppDataBase => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Traz os dados da pasta antiga para a atual, preservando o que já existe nela.
        internal static void MoveLegacyFolder(string legacy, string folder)
        {
            // Every failure is logged and swallowed, so resolving a folder never throws; the
            // caller gets the path either way.
            try
            {
                if (!Directory.Exists(legacy))
                {
                    return;
                }

                if (!Directory.Exists(folder))
                {
                    try
                    {
                        // When the target does not exist, one rename moves everything. If that
                        // fails (for example across volumes or with locked files), control falls
                        // through to the item-by-item merge.
                        Directory.Move(legacy, folder);
                        return;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                MergeInto(legacy, folder);

                // Só apaga a pasta antiga se ficou vazia.
                if (!Directory.EnumerateFileSystemEntries(legacy).Any())
                {
                    // Anything that could not be moved keeps the legacy folder alive. It is
                    // retried on the next process start, because the Lazy factories run again
                    // there.
                    Directory.Delete(legacy);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("Falha ao trazer os dados da pasta antiga " + legacy, ex);
            }
        }

        /// <summary>
        /// Recursively moves entries from `from` into `to` and never overwrites: whatever already
        /// sits at a target name wins, and the source item stays behind.
        /// </summary>
        private static void MergeInto(string from, string to)
        {
            Directory.CreateDirectory(to);

            foreach (var directory in Directory.GetDirectories(from))
            {
                var target = Path.Combine(to, Path.GetFileName(directory));
                // A subdirectory with no clash moves whole. A clash with a directory leads to a
                // recursive merge. A clash with a file skips that subdirectory entirely.
                if (!Directory.Exists(target) && !File.Exists(target))
                {
                    try
                    {
                        Directory.Move(directory, target);
                        continue;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                if (!File.Exists(target))
                {
                    MergeInto(directory, target);

                    try
                    {
                        // The source subdirectory is removed only once it is empty. A failure here
                        // is ignored, since leftovers are harmless and get retried later.
                        if (!Directory.EnumerateFileSystemEntries(directory).Any())
                        {
                            Directory.Delete(directory);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }

            foreach (var file in Directory.GetFiles(from))
            {
                var target = Path.Combine(to, Path.GetFileName(file));
                if (File.Exists(target) || Directory.Exists(target))
                {
                    continue;
                }

                try
                {
                    // If moving fails, the file is copied instead. The original then stays, so the
                    // legacy folder is not empty and is not deleted.
                    File.Move(file, target);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    try
                    {
                        File.Copy(file, target);
                    }
                    catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException)
                    {
                        AgentLog.Error("Falha ao copiar " + file, copyEx);
                    }
                }
            }
        }

        public static string FilePath => Path.Combine(Folder, "settings.json");

        public static string LogFolder => Path.Combine(Folder, "logs");

        public static string HistoryFolder => Path.Combine(Folder, "historico");

        /// <summary>
        /// Built straight from ApplicationData rather than Folder, so reading it does not depend on
        /// the migration.
        /// </summary>
        private static string LegacyFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RevitClaude",
            "settings.json");

        public static PluginSettings Load()
        {
            try
            {
                // The copy happens only when the current file is missing, so an existing settings
                // file is never replaced. The legacy file is copied, not moved.
                if (!File.Exists(FilePath) && File.Exists(LegacyFilePath))
                {
                    Directory.CreateDirectory(Folder);
                    File.Copy(LegacyFilePath, FilePath);
                }

                // Malformed JSON or any I/O error ends in the catch below, which returns defaults.
                // A later Save would then write those defaults over the bad file.
                return Read(FilePath);
            }
            catch (Exception ex)
            {
                AgentLog.Error("Falha ao ler configurações", ex);
                return new PluginSettings();
            }
        }

        // Configurações de outra pasta, sem afetar a atual.
        public static PluginSettings LoadFrom(string folder)
        {
            try
            {
                // Unlike Load, this skips the legacy copy and reads only the given folder.
                return Read(Path.Combine(folder, "settings.json"));
            }
            catch (Exception ex)
            {
                AgentLog.Error("Falha ao ler configurações", ex);
                return new PluginSettings();
            }
        }

        private static PluginSettings Read(string path)
        {
            if (!File.Exists(path))
            {
                return new PluginSettings();
            }

            // Deserialize returns null when the file holds the JSON literal null, hence the
            // fallback. Property names match case-sensitively, which round-trips with Save because
            // JsonOptions sets no naming policy.
            var fileRules = JsonSerializer.Deserialize<PluginSettings>(File.ReadAllText(path))
                ?? new PluginSettings();

            fileRules.Level = ReasoningLevels.Normalize(fileRules.Level);
            return fileRules;
        }

        public void Save()
        {
            // Not wrapped in try, so I/O errors reach the caller, unlike Load.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }

        public AiConnection? ResolveAi(out string problem)
        {
            // The result depends only on the stored account, not on this object's fields.
            // `problem` is set on both paths.
            var account = AccountStore.Load();
            var token = account.GetToken();
            if (token is null)
            {
                problem = "Entre na sua conta Obmetra em Configurações > Conta para usar o assistente.";
                return null;
            }

            problem = string.Empty;
            return AiConnection.ForAccount(account.GetServerUrl(), token);
        }

        /// <summary>
        /// The key is trimmed before encryption. Blank input returns null rather than an encrypted
        /// empty string. CurrentUser scope means only the same Windows user can decrypt, and Base64
        /// lets the result be stored as text.
        /// </summary>
        internal static string? Encrypt(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return null;
            }

            var data = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(apiKey.Trim()),
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(data);
        }

        internal static string? Decrypt(string? encrypted)
        {
            // Null or empty input, invalid Base64, a failed unprotect (logged) and blank plaintext
            // all come back as null, so callers see a single "no key" value.
            if (string.IsNullOrEmpty(encrypted))
            {
                return null;
            }

            try
            {
                var data = ProtectedData.Unprotect(
                    Convert.FromBase64String(encrypted),
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser);

                var key = Encoding.UTF8.GetString(data);
                return string.IsNullOrWhiteSpace(key) ? null : key;
            }
            catch (Exception ex)
            {
                AgentLog.Error("Falha ao descriptografar a chave da API", ex);
                return null;
            }
        }

        public PluginSettings Clone()
        {
            // Every property is a value type or a string, so this shallow copy can be edited
            // without touching the original.
            return (PluginSettings)MemberwiseClone();
        }

        // Comparado com o que a sessão carregou: só muda a conversa quando o que foi editado
        // diverge do que ela usa.
        public bool AffectsConversation(PluginSettings other)
        {
            // Level, SaveHistory, the render settings, ApprovalMode and ReadOnlyMode are not
            // compared, so a change to only those returns false. The ordinal comparison treats any
            // change in case or whitespace as a difference.
            return MaxTokens != other.MaxTokens ||
                   EnableCodeTool != other.EnableCodeTool ||
                   RememberPreviousSessions != other.RememberPreviousSessions ||
                   !string.Equals(ExtraInstructions, other.ExtraInstructions, StringComparison.Ordinal);
        }

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
        };
    }
}
