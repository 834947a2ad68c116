/*
 * The project history log on disk: one protected file per project folder, read whole by the
 * history views and appended to event by event as the assistant works.
 */
namespace BradaRa.Agent.History;

/// <summary>
/// Histórico do projeto, protegido pelo <see cref="IDataProtector"/>. Arquivo ilegível vale como
/// vazio; falhas de gravação só vão para o log.
/// </summary>
public sealed class HistoryStore
{
    private readonly string _folder;
    private readonly IDataProtector _protector;
    private readonly object _sync = new();

    public HistoryStore(string folder, IDataProtector protector)
    {
        _folder = folder;
        _protector = protector;
    }

    public string FilePath => Path.Combine(_folder, "historico.bin");

    public List<HistoryEvent> Load()
    {
        lock (_sync) return EncryptedFile.Read<List<HistoryEvent>>(FilePath, _protector) ?? [];
    }

    public void Append(HistoryEvent e)
    {
        try
        {
            lock (_sync)
            {
                var all = Load();
                all.Add(e);
                EncryptedFile.Write(FilePath, all, _protector);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao gravar o histórico", ex);
        }
    }

    public void Delete()
    {
        lock (_sync) if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
