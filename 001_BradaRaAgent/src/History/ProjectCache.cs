/*
 * Derives SHA-256 keys for paid answers, renders and project identity, and keeps three stores
 * under a folder: paid answers and a single paused conversation, both encrypted through
 * EncryptedFile, and a plain JSON render index. The answer store and the render index keep their
 * lists from oldest to newest. They drop any entry with the same key before appending, trim from
 * the front at their cap, and read or rewrite the whole file on each call under a per-instance
 * lock. Write failures are logged rather than thrown, and Save reports them as false.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BradaRa.Agent.Account;

namespace BradaRa.Agent.History;

// =====================================================================
// Chaves de cache
// =====================================================================
// A chave de uma resposta paga é hash(pergunta normalizada + nível + anexos +
// fingerprint do projeto). O fingerprint muda sempre que o arquivo muda, então
// uma resposta dada antes de um Sincronizar ou de uma alteração no projeto
// nunca é reaproveitada: a pergunta encontrará a chave nova, a antiga simplesmente
// nunca mais é achada (e sai pelo limite de itens guardados). A normalização é
// conservadora: caixa baixa, espaços colapsados e pontuação final removida — o
// suficiente para "verificar os cômodos" e "verificar os cômodos?" baterem sem
// que perguntas diferentes colidam.

internal static class Hashing
{
    /// <summary>
    /// Two lowercase hex digits per byte, so the result is always 64 characters.
    /// </summary>
    public static string Sha256Hex(byte[] data) =>
        string.Concat(SHA256.HashData(data).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));
}

public static class RequestKey
{
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Example: "Verificar  os Cômodos?!" becomes "verificar os cômodos". Whitespace runs collapse
    /// to one space, the ends are trimmed, trailing ?, !, ., ; and : are stripped, and then any
    /// space they exposed is removed. A null question counts as empty.
    /// </summary>
    public static string Normalize(string question) =>
        Spaces.Replace((question ?? string.Empty).ToLowerInvariant(), " ")
              .Trim()
              .TrimEnd('?', '!', '.', ';', ':')
              .TrimEnd();

    /// <summary>Frase com menos de 20 caracteres não vale a pena consultar (nem salvar).</summary>
    public static bool IsWorthChecking(string question) => Normalize(question).Length >= 20;

    /// <summary>
    /// Fields are joined with "|" and hashed again: normalized question, level, fingerprint, then
    /// one hash per attachment in the given order. Reordering the attachments therefore changes the
    /// key.
    /// </summary>
    public static string For(string question, string level, string projectFingerprint,
        IEnumerable<byte[]> attachments)
        => Hashing.Sha256Hex(string.Join("|",
            new[] { Normalize(question), level, projectFingerprint }
                .Concat(attachments.Select(Hashing.Sha256Hex))));
}

/// <summary>
/// Of writes the file time in round-trip "o" form and leaves that field empty when the time is
/// null. StableId keeps the first 32 of the 64 hex characters, and a null id is treated as empty.
/// </summary>
public static class ProjectFingerprint
{
    /// <summary>
    /// Identidade do projeto para cache e histórico: identificador em
    /// minúsculas, mais última mudança do arquivo e a revisão conhecida. Um
    /// Sincronizar atualiza o arquivo em disco, então a atualização muda o
    /// fingerprint — é proposital: a resposta antiga pode não bater com o
    /// modelo sincronizado.
    /// </summary>
    public static string Of(string identity, DateTime? fileWriteUtc, long revision)
        => Hashing.Sha256Hex(
            (identity ?? string.Empty).ToLowerInvariant() + "|" +
            (fileWriteUtc?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty) + "|" +
            revision.ToString(CultureInfo.InvariantCulture));

    /// <summary>ID estável do projeto para pastas de histórico (32 hex).</summary>
    public static string StableId(string historyId) => Hashing.Sha256Hex(historyId ?? string.Empty)[..32];
}

/// <summary>
/// Image hashes come first, in order, followed by prompt, aspect ratio, size and variation count. A
/// null ratio or size becomes an empty field.
/// </summary>
public static class RenderKey
{
    public static string For(IEnumerable<byte[]> images, string prompt,
        string aspectRatio, string imageSize, int variations) =>
        Hashing.Sha256Hex(string.Join("|",
            images.Select(Hashing.Sha256Hex).Concat([prompt, aspectRatio ?? string.Empty,
                imageSize ?? string.Empty, variations.ToString(CultureInfo.InvariantCulture)])));
}

// =====================================================================
// Respostas salvas (pagas)
// =====================================================================

/// <summary>
/// Uma resposta gerada e paga pelo usuário, guardada localmente para ser
/// reapresentada sem nova cobrança. <see cref="Key"/> é a chave do pedido
/// que a gerou.
/// </summary>
public sealed class SavedAnswer
{
    public DateTimeOffset At { get; set; }
    public long CostCents { get; set; }
    public string Question { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public List<string> Answers { get; set; } = [];

    /// <summary>
    /// Matched by exact string comparison in PaidAnswerStore.
    /// </summary>
    public string Key { get; set; } = string.Empty;
}

/// <summary>
/// Every Find reads and decrypts the whole file, and every Add rewrites it. The lock orders calls
/// made on this instance.
/// </summary>
public sealed class PaidAnswerStore
{
    /// <summary>
    /// With the cap at 200, saving a 201st answer drops the oldest one.
    /// </summary>
    public const int MaxAnswers = 200;

    private readonly string _folder;
    private readonly IDataProtector _protector;
    private readonly object _sync = new();

    public PaidAnswerStore(string folder, IDataProtector protector)
    {
        _folder = folder;
        _protector = protector;
    }

    private string FilePath => Path.Combine(_folder, "respostas.bin");

    public SavedAnswer? Find(string key)
    {
        // Add already keeps one entry per key, so LastOrDefault returns that entry or null.
        lock (_sync) return LoadAll().LastOrDefault(a => a.Key == key);
    }

    public void Add(SavedAnswer answer)
    {
        try
        {
            lock (_sync)
            {
                var all = LoadAll();
                // Removing before appending moves a replaced answer to the end, which makes it the
                // newest and the last to be trimmed.
                all.RemoveAll(a => a.Key == answer.Key); // regerada após reprovação: substitui
                all.Add(answer);
                // Trims from the front, the oldest end: 205 entries lose the first 5.
                if (all.Count > MaxAnswers) all.RemoveRange(0, all.Count - MaxAnswers);
                EncryptedFile.Write(FilePath, all, _protector);
            }
        }
        catch (Exception ex)
        {
            // The error is only logged, and Add returns normally either way.
            AgentLog.Error("Falha ao gravar a resposta salva", ex);
        }
    }

    /// <summary>Arquivo sem a chave protetora atual (ou corrompido) vale como vazio.</summary>
    private List<SavedAnswer> LoadAll() => EncryptedFile.Read<List<SavedAnswer>>(FilePath, _protector) ?? [];
}

// =====================================================================
// Conversa pausada
// =====================================================================

/// <summary>
/// Estado de uma conversa pausada entre turnos. Carrega o snapshot serializado
/// (<see cref="AgentSnapshot"/>) para que a retomada seja possível depois de
/// fechar o painel ou reabrir o Revit.
/// </summary>
public sealed class PausedConversation
{
    public Guid TaskId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Question { get; set; } = string.Empty;
    public string RequestedLevel { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public long SpentCents { get; set; }
    public long CapCents { get; set; }
    public long EstimateMoreCents { get; set; }
    public DateTimeOffset At { get; set; }
    /// <summary>
    /// Starts as an empty snapshot, so a new object, or one read from JSON that lacks this field,
    /// still has a snapshot.
    /// </summary>
    public AgentSnapshot Snapshot { get; set; } = new();
}

/// <summary>
/// Holds a single slot: each Save replaces the previous paused conversation.
/// </summary>
public sealed class PausedConversationStore
{
    private readonly string _folder;
    private readonly IDataProtector _protector;

    public PausedConversationStore(string folder, IDataProtector protector)
    {
        _folder = folder;
        _protector = protector;
    }

    public string FilePath => Path.Combine(_folder, "conversa-pausada.bin");

    /// <summary>
    /// Logs and returns false on failure instead of throwing.
    /// </summary>
    public bool Save(PausedConversation conversation)
    {
        try
        {
            EncryptedFile.Write(FilePath, conversation, _protector);
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao gravar a conversa pausada", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns null when nothing is saved or the file cannot be read or unprotected.
    /// </summary>
    public PausedConversation? Load() => EncryptedFile.Read<PausedConversation>(FilePath, _protector);

    public void Delete()
    {
        // Errors are logged, not thrown to the caller.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception ex) { AgentLog.Error("Falha ao apagar a conversa pausada", ex); }
    }
}

// =====================================================================
// Índice de renders gerados
// =====================================================================

/// <summary>Um acerto do índice: quando o grupo foi gerado e seus arquivos.</summary>
public sealed record RenderHit(DateTimeOffset At, IReadOnlyList<string> Files);

/// <summary>
/// Índice (hash das entradas + prompt → caminhos dos arquivos). Guarda
/// caminhos de arquivos — nunca os bytes das imagens.
/// </summary>
public sealed class RenderIndex
{
    /// <summary>
    /// Capped at 500 entries, trimmed from the oldest end like the answer store.
    /// </summary>
    public const int MaxEntries = 500;

    private readonly string _folder;
    private readonly object _sync = new();

    public RenderIndex(string folder)
    {
        _folder = folder;
    }

    /// <summary>
    /// Stored as plain JSON without the protector, since it holds only the key, the time and file
    /// paths.
    /// </summary>
    private string FilePath => Path.Combine(_folder, "renders.json");

    /// <summary>Mais recente com essa chave cujos arquivos ainda existem.</summary>
    public RenderHit? Find(string key)
    {
        lock (_sync)
        {
            var entry = Load().LastOrDefault(x => x.Key == key);
            // Also a miss when the entry has no files or when any file has since been deleted.
            // Older entries are not consulted, because Add keeps only one per key.
            if (entry is null || entry.Files.Count == 0 || entry.Files.Any(f => !File.Exists(f))) return null;
            return new RenderHit(entry.At, entry.Files);
        }
    }

    public void Add(string key, IReadOnlyList<string> files)
    {
        try
        {
            lock (_sync)
            {
                var all = Load();
                all.RemoveAll(x => x.Key == key); // geração nova da mesma chave substitui a anterior
                // The time is taken here, with the local offset, not from the caller.
                all.Add(new Entry { Key = key, At = DateTimeOffset.Now, Files = files.ToList() });
                if (all.Count > MaxEntries) all.RemoveRange(0, all.Count - MaxEntries);

                Directory.CreateDirectory(_folder);
                var tempPath = FilePath + ".tmp";
                File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(all));
                // Written to a .tmp file and moved over the index, so a reader never sees a
                // partial file.
                File.Move(tempPath, FilePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao gravar o índice de renders", ex);
        }
    }

    private List<Entry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            // A JSON null yields an empty list. Read errors are logged and also give an empty
            // list, so the next Add rewrites the file from scratch.
            return System.Text.Json.JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao ler o índice de renders", ex);
            return [];
        }
    }

    private sealed class Entry
    {
        /// <summary>
        /// Lowercase JSON names fix the file's field names regardless of the C# property names.
        /// </summary>
        [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
        [JsonPropertyName("at")] public DateTimeOffset At { get; set; }
        [JsonPropertyName("files")] public List<string> Files { get; set; } = [];
    }
}
