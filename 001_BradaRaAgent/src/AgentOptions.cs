/*
 * Holds the tunable settings of one run, each starting from its initializer default. The
 * tool-result character cap is derived from the token cap on every read, so the default 8000
 * tokens gives 24000 characters and follows any change. Every property is a string or a number, so
 * the shallow Clone gives a copy whose later edits leave the original alone.
 */
namespace BradaRa.Agent;

/// <summary>
/// Parâmetros de uma run.
/// </summary>
public sealed class AgentOptions
{
    /// <summary>Nível de reforço (padrão 'auto').</summary>
    public string Level { get; set; } = "auto";

    /// <summary>Orçamento de tokens de saída de CADA request ao modelo (não uma resposta inteira).</summary>
    public long MaxTokens { get; set; } = 16000;

    /// <summary>Teto de turnos do loop.</summary>
    public int MaxIterations { get; set; } = 60;

    /// <summary>
    /// Teto de cada resultado de ferramenta, medido em TOKENS. Default 8.000 tokens.
    /// </summary>
    public int MaxToolResultTokens { get; set; } = 8000;

    /// <summary>Quantos resultados de ferramenta de IMAGEM a conversa guarda.</summary>
    public int MaxImagesPerConversation { get; set; } = 80;

    /// <summary>
    /// Starts as an empty string, not null.
    /// </summary>
    public string SystemPrompt { get; set; } = string.Empty;

    /// <summary>MaxToolResultChars = MaxToolResultTokens * 3.</summary>
    public int MaxToolResultChars => MaxToolResultTokens * 3;

    /// <summary>Cópia rasa para a sessão adotar sem aliar ao objeto do chamador.</summary>
    public AgentOptions Clone() => (AgentOptions)MemberwiseClone();
}
