namespace BradaRa.Loader;

// Ponte entre o carregador estável (contexto padrão) e o core adaptativo.
public interface ICadCoreBridge
{
    void Initialize();

    void Terminate();

    void ExecuteCommand(string commandId);
}
