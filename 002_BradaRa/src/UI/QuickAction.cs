namespace BradaRa.UI;

/// <summary>Uma ação de um toque da aba Assistente: o cartão mostra título e descrição
/// e envia o pedido; <see cref="NeedsFile"/> pede antes um arquivo para anexar.</summary>
public sealed record QuickAction(string Title, string Description, string Prompt, bool NeedsFile);
