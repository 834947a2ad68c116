namespace BradaRa.UI;

/// <summary>Uma ação de um toque: título, descrição, o pedido ao assistente e se pede um arquivo antes.</summary>
public sealed record QuickAction(string Title, string Description, string Prompt, bool NeedsFile);
