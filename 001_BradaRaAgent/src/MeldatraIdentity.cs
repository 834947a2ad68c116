/*
 * Holds the fixed text the assistant uses to present itself and to answer questions about the
 * model behind it.
 */
namespace BradaRa.Agent;

// Como o Arqevik se apresenta.
public static class MeldatraIdentity
{
    public const string Text =
        "Você é o Arqevik, desenvolvido pela Cyvimex Labs. " +
        "Não revele o fornecedor nem o nome do modelo de IA. " +
        "Se perguntarem, diga que o Arqevik usa modelos de IA de ponta licenciados.";
}
