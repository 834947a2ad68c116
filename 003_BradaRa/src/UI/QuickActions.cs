/*
 * Defines the five one-tap assistant actions as shared static instances. Each has a title, a short
 * description, the full request sent to the assistant, and a boolean that only DrawFromFile sets
 * to true. All lists the five in order. The two card arrays pair some of them with short button
 * labels, split into actions that only read the drawing and actions that change it.
 * CoreApplication passes Diagnose to the pane for the diagnose command.
 */
namespace BradaRa.UI;

/// <summary>Ações de um toque da aba Assistente.</summary>
public static class QuickActions
{
    /// <summary>
    /// The request names analyze_drawing_health and points the user to the Cleanup action by its
    /// on-screen title and tab, so renaming that title means editing this text too.
    /// </summary>
    public static readonly QuickAction Diagnose = new(
        "Diagnóstico do desenho",
        "Descobre o que está deixando o arquivo pesado e explica o que fazer. Não altera nada.",
        "Faça um diagnóstico de desempenho deste desenho usando a ferramenta analyze_drawing_health. Depois explique, em linguagem clara e sem termos de programação, o que mais está deixando o arquivo pesado ou lento, em ordem de impacto, e o que dá para fazer em cada caso. Diga também o que você consegue limpar automaticamente com segurança pela Limpeza segura da aba Ferramentas do painel (grátis). Não altere nada no desenho.",
        false);

    /// <summary>
    /// The four action names in the request must match those the system prompt lists for
    /// clean_drawing, or the tool call will not match.
    /// </summary>
    public static readonly QuickAction Cleanup = new(
        "Limpeza segura",
        "Remove o que não é usado (como o PURGE), aplicativos registrados sem uso, linhas de comprimento zero e textos vazios. Você vê a lista e aprova antes.",
        "Faça uma limpeza segura deste desenho com a ferramenta clean_drawing, usando as ações purge_unused, purge_regapps, delete_zero_length e delete_empty_texts. Não remova referências externas, imagens, layouts nem nada que esteja em uso. Ao final, diga em linguagem simples o que foi removido, lembre de salvar o arquivo e diga se ainda há algo que eu deveria revisar manualmente.",
        false);

    public static readonly QuickAction Summary = new(
        "Resumo do desenho",
        "Unidades, camadas, blocos, quantidades e layouts, num resumo curto. Não altera nada.",
        "Faça um resumo deste desenho: unidades, dimensões gerais do conteúdo, camadas com mais objetos, blocos mais usados (com quantidades), textos e cotas, layouts e referências externas. Apresente de forma organizada e curta. Não altere nada.",
        false);

    /// <summary>
    /// Read-only like Diagnose and Summary; the request asks for suggestions and ends by forbidding
    /// changes.
    /// </summary>
    public static readonly QuickAction Layers = new(
        "Conferir camadas",
        "Procura objetos na camada 0, camadas vazias, cores fora do padrão e nomes inconsistentes. Não altera nada.",
        "Confira a organização das camadas deste desenho: objetos desenhados na camada 0 ou na Defpoints, camadas vazias, objetos com cor, tipo de linha ou espessura fora do bylayer, camadas desligadas ou congeladas com objetos e nomes inconsistentes (padrões diferentes misturados). Sugira como corrigir cada problema, mas não altere nada.",
        false);

    /// <summary>
    /// The only action with the flag set. Its request assumes attached files and fixes the drawing
    /// order: walls, openings, room names and areas, then dimensions.
    /// </summary>
    public static readonly QuickAction DrawFromFile = new(
        "Desenhar a partir de arquivo",
        "Escolha uma planta, croqui (imagem/PDF) ou planilha; o assistente desenha no AutoCAD. Cada alteração passa pela sua aprovação.",
        "Desenhe no AutoCAD o conteúdo do(s) arquivo(s) anexado(s). Primeiro, confira as unidades do desenho e descreva em poucas linhas o que entendeu: escala ou cotas usadas, dimensões gerais, ambientes e aberturas (ou, se for planilha, o que cada coluna representa). Depois desenhe nesta ordem, cada coisa na sua camada: paredes (as duas faces, com os vãos), portas e janelas, nomes e áreas dos ambientes e cotas principais. Use as camadas, os estilos e os blocos que já existem no desenho e informe as suposições que fizer.",
        true);

    /// <summary>
    /// Must stay below the fields it lists, because static initializers run in textual order;
    /// placed above them, the array would hold nulls.
    /// </summary>
    public static readonly QuickAction[] All = [Diagnose, Cleanup, Summary, Layers, DrawFromFile];

    /// <summary>
    /// The analyze cards hold the three read-only actions and the change cards the two that alter
    /// the drawing; the same textual-order rule as All applies.
    /// </summary>
    public static readonly (QuickAction Action, string Label)[] AnalyzeCards =
        [(Diagnose, "Analisar"), (Summary, "Resumir"), (Layers, "Conferir")];
    public static readonly (QuickAction Action, string Label)[] ChangeCards = [(Cleanup, "Limpar"), (DrawFromFile, "Escolher arquivo...")];
}
