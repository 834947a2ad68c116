namespace BradaRa.UI;

/// <summary>Ações de um toque da aba Assistente, no Revit.</summary>
public static class QuickActions
{
    public static readonly QuickAction Diagnose = new(
        "Diagnóstico do modelo",
        "Descobre o que está deixando o arquivo pesado e explica o que fazer. Não altera nada.",
        "Faça um diagnóstico de desempenho deste modelo usando a ferramenta analyze_model_health. Depois explique, em linguagem clara e sem termos de programação, o que mais está deixando o arquivo pesado ou lento, em ordem de impacto, e o que dá para fazer em cada caso. Diga também o que você consegue limpar automaticamente com segurança pela Limpeza segura da aba Ferramentas do painel (grátis). Não altere nada no modelo.",
        false);

    public static readonly QuickAction Cleanup = new(
        "Limpeza segura",
        "Remove famílias, tipos e materiais não utilizados e ambientes não colocados. Você vê a lista e aprova antes.",
        "Faça uma limpeza segura deste modelo com a ferramenta clean_model, usando as ações purge_unused e delete_unplaced_rooms. Não remova CADs importados nem nada que esteja em uso. Ao final, diga em linguagem simples o que foi removido, lembre de salvar o arquivo e diga se ainda há algo que eu deveria revisar manualmente.",
        false);

    public static readonly QuickAction Summary = new(
        "Resumo do projeto",
        "Níveis, vistas, folhas, ambientes e quantidades por categoria, num resumo curto. Não altera nada.",
        "Faça um resumo deste projeto: informações do projeto, níveis, quantidades por categoria, ambientes com áreas, vistas e folhas. Apresente de forma organizada e curta. Não altere nada.",
        false);

    public static readonly QuickAction ModelFromFile = new(
        "Modelar a partir de arquivo",
        "Escolha uma planta, croqui (imagem/PDF) ou planilha; o assistente modela no Revit. Cada alteração passa pela sua aprovação.",
        "Modele no Revit o conteúdo do(s) arquivo(s) anexado(s). Primeiro, confira os níveis do projeto e descreva em poucas linhas o que entendeu: escala ou cotas usadas, dimensões gerais, ambientes e aberturas (ou, se for planilha, o que cada coluna representa). Depois modele nesta ordem: paredes, pisos, portas e janelas e ambientes com seus nomes. Use os tipos que já existem no projeto e informe as suposições que fizer.",
        true);

    public static readonly QuickAction[] All = [Diagnose, Cleanup, Summary, ModelFromFile];

    public static readonly (QuickAction Action, string Label)[] AnalyzeCards =
        [(Diagnose, "Analisar"), (Summary, "Resumir")];
    public static readonly (QuickAction Action, string Label)[] ChangeCards = [(Cleanup, "Limpar"), (ModelFromFile, "Escolher arquivo...")];
}
