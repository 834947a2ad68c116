/*
 * Holds Portuguese wording and fixed names for the Revit host: nouns for the document and model,
 * the tag wrapped around the context sent with each message, the file extension and settings file
 * name, sample requests, and sentences reused by screens and prompts. The ContextTag value is also
 * written by hand into the system prompt text, so changing one does not change the other.
 */
namespace BradaRa;

/// <summary>
/// Textos do produto e do assistente.
/// </summary>
internal static class HostInfo
{
    /// <summary>
    /// Lower-case and capitalized nouns are kept separately so that text can use whichever case a
    /// sentence needs.
    /// </summary>
    public const string App = "Revit";
    public const string Doc = "projeto";
    public const string DocCap = "Projeto";
    public const string Model = "modelo";
    public const string Models = "modelos";
    public const string ModelTab = "Modelo";

    /// <summary>Tag do contexto injetado em cada mensagem.</summary>
    public const string ContextTag = "revit_context";

    public const string FileExtension = ".rvt";
    public const string SettingsFileName = "settings.json";
    /// <summary>
    /// Written in English, unlike the rest of this class, as a phrase that names what a render is
    /// based on.
    /// </summary>
    public const string RenderSource = "an Autodesk Revit BIM model";

    /// <summary>
    /// Sample requests covering levels, rooms, slabs, schedules, type listing and rendering.
    /// </summary>
    public static readonly string[] Examples =
    {
        "Crie 3 pavimentos com pé-direito de 3 m e uma planta para cada um",
        "Desenhe uma sala de 5 x 4 m (medidas internas) com paredes de 15 cm, uma porta e uma janela",
        "Crie uma laje no contorno externo das paredes do térreo",
        "Crie uma tabela de portas com marca, tipo, largura e altura e coloque numa prancha",
        "Liste os tipos de parede disponíveis e sugira quais usar",
        "Renderize a vista 3D atual num fim de tarde, com bastante vegetação"
    };

    // Textos reaproveitados por várias telas e instruções
    public const string AskHint = "Peça em linguagem natural o que modelar ou alterar.";
    /// <summary>
    /// Confirmation detail explaining that an undo runs step by step and leaves the user's own
    /// edits alone.
    /// </summary>
    public const string UndoConfirmDetail = "O Revit vai desfazer uma a uma, conferindo cada etapa. Suas próprias alterações não são afetadas.";
    public const string CodeToolOption = "Permitir execução de código C# no Revit (necessário para tarefas sem ferramenta dedicada)";
    public const string OfficeExample = "Texto incluído nas instruções do assistente. Ex.: \"Paredes externas: tipo 'Parede Externa 20cm'. Nomeie ambientes em maiúsculas. Pé-direito padrão 2,80 m.\"";
    public const string RenderAspectHint = "Formato da imagem. \"Igual à vista\" segue o enquadramento do Revit.";
    public const string RenderNoView = "Renderiza a vista ativa do Revit: abra antes a vista 3D ou câmera que você quer.";
    /// <summary>
    /// Begins with a space because it is appended after another sentence.
    /// </summary>
    public const string RenderBadView = " Abra uma vista 3D (de preferência uma câmera), elevação, corte ou planta.";
    /// <summary>
    /// A parenthetical list of view kinds that cannot be rendered, meant to be inserted inside a
    /// longer message.
    /// </summary>
    public const string RenderUnsuitable = "(prancha, tabela, vista vazia)";
    /// <summary>
    /// Starts in lower case mid-sentence and names the place_image and create_sheet tools as plain
    /// strings, so renaming those tools does not update this text.
    /// </summary>
    public const string PlaceOnSheetRequest = "numa prancha de apresentação com a ferramenta place_image. Se o projeto não tiver uma prancha adequada, crie uma chamada \"Apresentação\" com create_sheet. Diga em qual prancha ficou.";
}
