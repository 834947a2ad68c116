
namespace BradaRa.Infrastructure
{
    public enum ApprovalMode
    {
        /// <summary>Aprova cada alteração antes de aplicar.</summary>
        EachChange,
        /// <summary>Aprova só eliminações e execução de código.</summary>
        DeletionsAndCode,
        /// <summary>Aplica tudo sem perguntar (escolha do utilizador — responsabilidade dele).</summary>
        Automatic
    }
}
