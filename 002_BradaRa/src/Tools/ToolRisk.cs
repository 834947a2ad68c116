namespace BradaRa.Tools
{
    /// <summary>Risco de uma tool.</summary>
    public enum ToolRisk
    {
        ReadOnly,
        Modifies,
        Destructive,
        /// <summary>Executa código arbitrário com a API completa.</summary>
        RunsCode
    }

    public sealed record ApprovalText(string Title, string Details, string? Code = null);

    public sealed class ToolException(string message) : System.Exception(message);
}
