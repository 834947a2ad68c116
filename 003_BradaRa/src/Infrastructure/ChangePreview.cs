using Autodesk.AutoCAD.DatabaseServices;

namespace BradaRa.Infrastructure;

/// <summary>
/// Registro das mudanças feitas por um pedido do agente.
/// Os handles das entidades são guardados em Int64 (o handle bruto do AutoCAD).
/// </summary>
public sealed class RequestChanges
{
    private readonly HashSet<long> _added = new();
    private readonly HashSet<long> _modified = new();
    private readonly HashSet<long> _deleted = new();
    private readonly Dictionary<long, string> _categoryOf = new();

    public RequestChanges(string projectKey, string projectTitle)
    {
        ProjectKey = projectKey;
        ProjectTitle = projectTitle;
    }

    public string ProjectKey { get; }
    public string ProjectTitle { get; }
    public bool Undone { get; internal set; }

    public bool HasChanges => Entries.Count > 0;

    public IReadOnlyCollection<long> Added => _added;
    public IReadOnlyCollection<long> Modified => _modified;
    internal IReadOnlyCollection<long> Deleted => _deleted;
    public int DeletedCount => _deleted.Count;
    /// <summary>Identificador único deste pedido.</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>Mutações nomeadas do pedido, em ordem.</summary>
    public List<TxEntry> Entries { get; } = new();

    /// <summary>Indica se o marcador de undo foi colocado.</summary>
    internal bool UndoMarkPlaced { get; set; }
    /// <summary>Motivo da falha ao colocar o marcador de undo.</summary>
    internal string? UndoMarkProblem { get; set; }
    /// <summary>Indica se a reversão foi tentada.</summary>
    internal bool UndoAttempted { get; set; }

    /// <summary>Contagem das entidades adicionadas por categoria (sem categoria conta como "Outros").</summary>
    public Dictionary<string, int> AddedByCategory() => CountBy(_added);
    public Dictionary<string, int> ModifiedByCategory() => CountBy(_modified);

    internal void RecordAdded(long handle, string category)
    {
        _added.Add(handle);
        _categoryOf[handle] = category;
    }

    internal void RecordModified(long handle, string category)
    {
        if (_added.Contains(handle)) return; // já contada como adicionada neste pedido
        _modified.Add(handle);
        _categoryOf[handle] = category;
    }

    internal void RecordErased(long handle)
    {
        // Apagar o que foi criado no mesmo pedido apenas anula a adição.
        if (_added.Remove(handle)) return;
        _modified.Remove(handle);
        _deleted.Add(handle);
    }

    internal void RecordUnerased(long handle, string category)
    {
        // Se estava registrada como excluída, só deixa de ser; caso contrário conta como adicionada.
        if (_deleted.Remove(handle)) { return; }
        RecordAdded(handle, category);
    }

    private Dictionary<string, int> CountBy(IEnumerable<long> ids)
    {
        return ids.GroupBy(id => _categoryOf.TryGetValue(id, out string? c) ? c : "Outros")
            .OrderByDescending(g => g.Count()).ToDictionary(g => g.Key, g => g.Count());
    }

}

/// <summary>Uma mutação nomeada do pedido.</summary>
public sealed class TxEntry
{
    public TxEntry(string name, RequestChanges request)
    {
        Name = name;
        Request = request;
    }
    public string Name { get; }
    public RequestChanges Request { get; }
}
