namespace BradaRa.Normativo.Leitura;

/// <summary>Consultas sobre a leitura do projeto.</summary>
public static class SnapshotReading
{
    /// <summary>Elementos classificados com o papel, na ordem da leitura.</summary>
    public static IEnumerable<SnapshotElement> WithRole(this ModelSnapshot snapshot, ElementRole role)
        => snapshot.Elements.Where(e => e.Role == role);
}
