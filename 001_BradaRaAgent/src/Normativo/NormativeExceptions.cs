/*
 * The two failures the normative module shows to the user as they are. NormativeModuleException
 * comes from the module's own checks (disabled, copy to confirm, no consent, project changed,
 * invalid option, no connection) and carries the ModuleProblem. NormativeApiException comes from
 * the server calls and carries the HTTP status and the server's error code when there was a reply.
 */
namespace BradaRa.Agent.Normativo;

/// <summary>Falha de uma verificação do módulo normativo, já com o texto para a tela.</summary>
public sealed class NormativeModuleException : Exception
{
    public NormativeModuleException(ModuleProblem problem, string message, Exception? inner = null)
        : base(message, inner)
    {
        Problem = problem;
    }

    /// <summary>O que impediu a operação.</summary>
    public ModuleProblem Problem { get; }
}

/// <summary>Falha de uma chamada ao servidor do módulo normativo, já com o texto para a tela.</summary>
public sealed class NormativeApiException : Exception
{
    public NormativeApiException(string message, int? statusCode = null, string? code = null, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
        Code = code;
    }

    /// <summary>Status HTTP da resposta; null quando nem chegou resposta.</summary>
    public int? StatusCode { get; }

    /// <summary>Código da negativa do servidor ("erro"), quando veio.</summary>
    public string? Code { get; }

    /// <summary>O servidor recusou o token (401): a pessoa precisa entrar de novo.</summary>
    public bool Unauthorized => StatusCode == 401;
}
