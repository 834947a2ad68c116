/*
 * Persists one object per file as JSON passed through the given protector. Write writes a .tmp
 * sibling and then moves it over the target, so a reader sees either the old file or the new one,
 * never a half-written file. Write lets its errors reach the caller, while Read turns a missing
 * file or any failure into null.
 */
using System.Text.Json;

namespace BradaRa.Agent.History;

/// <summary>
/// Gravação/leitura de JSON um-documento-por-arquivo, protegido pelo
/// <see cref="IDataProtector"/> informado. Falhas de leitura nunca derrubam o
/// Revit: viram "não há nada salvo" com a causa no log.
/// </summary>
internal static class EncryptedFile
{
    public static void Write<T>(string path, T value, IDataProtector protector)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        var tempPath = path + ".tmp";
        File.WriteAllBytes(tempPath, protector.Protect(plain));
        File.Move(tempPath, path, overwrite: true);
    }

    public static T? Read<T>(string path, IDataProtector protector) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            var plain = protector.Unprotect(File.ReadAllBytes(path));
            return JsonSerializer.Deserialize<T>(plain);
        }
        catch (Exception ex)
        {
            AgentLog.Error($"Falha ao ler {Path.GetFileName(path)}", ex);
            return null;
        }
    }
}
