using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace BradaRa.Infrastructure;

/// <summary>
/// Chave estável para reconhecer a fonte do pedido. Não usa o índice da aba, porque
/// ele muda quando a ordem dos desenhos muda. O histórico é buscado pela impressão do
/// desenho; a chave desta sessão serve só para comandos que miram "o desenho
/// desta conversa" sem nomeá-lo.
/// </summary>
public sealed class ProjectRef
{
    private static readonly List<(Document Doc, string Key)> Known = new();
    private static int _unsaved;

    public static string? KeyOf(Document? doc)
    {
        if (doc == null || doc.IsDisposed) return null;

        Known.RemoveAll(k => k.Doc.IsDisposed);
        foreach (var (d, key) in Known)
            if (ReferenceEquals(d, doc)) return key;

        string key2 = doc.IsNamedDrawing
            ? "file:" + doc.Name.ToLowerInvariant()
            : $"unsaved:{doc.Name}#{++_unsaved}";
        if (Known.Exists(k => k.Key == key2)) key2 += $"#{++_unsaved}";

        Known.Add((doc, key2));
        return key2;
    }

    public static void Forget(Document doc) => Known.RemoveAll(k => ReferenceEquals(k.Doc, doc));

    public static ProjectRef? From(Document? doc)
    {
        var key = KeyOf(doc);
        if (key == null) return null;

        string hid;
        try { hid = doc!.Database.FingerprintGuid.Trim('{', '}'); }
        catch { hid = key; }
        if (string.IsNullOrWhiteSpace(hid)) hid = key;

        return new ProjectRef(key, System.IO.Path.GetFileName(doc!.Name), hid,
            doc.IsNamedDrawing ? doc.Name : null);
    }

    public ProjectRef(string key, string title, string historyId, string? path = null)
    {
        Key = key;
        Title = title;
        HistoryId = historyId;
        Path = path;
    }

    public string Key { get; }
    public string Title { get; }
    public string HistoryId { get; }
    public string? Path { get; }

    public override bool Equals(object? obj) => obj is ProjectRef other && string.Equals(Key, other.Key, StringComparison.Ordinal);
    public override int GetHashCode() => Key.GetHashCode();
}
