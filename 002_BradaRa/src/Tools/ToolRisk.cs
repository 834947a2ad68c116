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
}
