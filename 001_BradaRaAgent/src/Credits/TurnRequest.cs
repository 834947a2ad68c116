/*
 * Carries one user turn: the question, optional context and project summary, attachments, the
 * requested level, the project's identity and fingerprint, and two controls for change tracking
 * and answer saving. Every property is init-only, so values are fixed once the object is built.
 * Omitted fields fall back to non-null defaults: empty strings, an empty attachment list, "auto",
 * a delegate that returns false, and saving turned on.
 */
namespace BradaRa.Agent.Credits;

/// <summary>
/// Um pedido do usuário, com o texto, os anexos e os dados do projeto ativo.
/// </summary>
public sealed class TurnRequest
{
    /// <summary>
    /// Pergunta ou instrução do turno.
    /// </summary>
    public string Question
    {
        get;
        init;
    } = "";

    public string? Context
    {
        get;
        init;
    }

    public string? ProjectSummary
    {
        get;
        init;
    }

    public IReadOnlyList<Attachment> Attachments
    {
        get;
        init;
    } = Array.Empty<Attachment>();

    /// <summary>
    /// Nível pedido pela interface; Auto quando o usuário não nomeou um.
    /// </summary>
    public string RequestedLevel
    {
        get;
        init;
    } = "auto";

    /// <summary>
    /// Programa do projeto.
    /// </summary>
    public string Program
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Nome do projeto.
    /// </summary>
    public string ProjectName
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Identificador do projeto ativo.
    /// </summary>
    public string ProjectId
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Impressão digital do texto exato do projeto.
    /// </summary>
    public string ProjectFingerprint
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Diz se já houve alteração neste pedido.
    /// </summary>
    public Func<bool> MadeChanges
    {
        get;
        // As a delegate, it is evaluated each time it is called, so it can report changes made
        // after the request was built; the default always answers false.
        init;
    } = static () => false;

    /// <summary>
    /// Diz se a resposta de sucesso deste pedido pode virar resposta salva.
    /// </summary>
    public bool SaveAnswer
    {
        get;
        // Defaults to true, so a successful answer may be saved unless the caller sets it to
        // false.
        init;
    } = true;
}
