using System.Threading.Tasks;
using BradaRa.Agent;

namespace BradaRa.Tools
{
    /// <summary>
    /// Ferramentas do Revit para o motor de conversa — usadas pelo modelo durante uma
    /// conversa. Reusa o <see cref="IToolHost"/> do motor.
    /// </summary>
    public interface IConversationTools : IToolHost
    {
        string DisplayNameOf(string toolName);
        /// <summary>O contexto do projecto para a conversa.</summary>
        Task<string> GetContextAsync(System.Threading.CancellationToken cancellationToken);
    }
}
