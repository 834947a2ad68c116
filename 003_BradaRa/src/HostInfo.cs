/*
 * Gathers the AutoCAD wording that shared code uses. This covers document nouns, the file
 * extension, the settings file name and the context tag. It also holds the hints for undo, the
 * code tool, office instructions and rendering, plus sample requests. Every member is a
 * compile-time constant except Examples, which is a static array.
 */
namespace BradaRa;

/// <summary>Textos que mudam por plataforma. AutoCAD e Revit compõem o mesmo agente.</summary>
internal static class HostInfo
{
    public const string App = "AutoCAD";

    /// <summary>Unidade de contexto: desenho no AutoCAD, projeto no Revit.</summary>
    public const string Doc = "desenho";
    public const string DocCap = "Desenho";

    public const string Model = "desenho";
    public const string Models = "desenhos";
    public const string ModelTab = "Desenho";
    /// <summary>
    /// Prompts embeds this name twice in the system instructions, so the tag the model is told to
    /// read changes with it.
    /// </summary>
    public const string ContextTag = "autocad_context";

    public const string FileExtension = ".dwg";
    public const string SettingsFileName = "settings-autocad.json";

    /// <summary>Origem da cena do render de IA.</summary>
    public const string RenderSource = "an AutoCAD drawing";

    /// <summary>Dica de campo de entrada.</summary>
    public const string AskHint = "Peça em linguagem natural o que desenhar ou alterar.";

    /// <summary>
    /// Shown before an undo of a whole request; it describes going back to where the request began
    /// and notes that this is offered only when nothing else changed in the drawing afterwards.
    /// </summary>
    public const string UndoConfirmDetail =
        "O AutoCAD vai voltar ao ponto em que o pedido começou (UNDO > Voltar) e o resultado será conferido. Isso só é oferecido quando nada mais foi feito no desenho depois do pedido.";

    public const string CodeToolOption =
        "Permitir execução de código C# no AutoCAD (necessário para tarefas sem ferramenta dedicada)";

    public const string OfficeExample =
        "Texto incluído nas instruções do assistente. Ex.: \"Unidades em centímetros. Camadas no padrão ARQ-PAREDE, ARQ-PORTA, ARQ-TEXTO. Textos com 2,5 mm impressos na escala 1:50. Estilo de cota ARQ-50.\"";

    public const string RenderAspectHint = "Formato da imagem. \"Igual à vista\" segue o enquadramento da tela do AutoCAD.";

    public const string RenderNoView =
        "Renderiza a vista atual do AutoCAD: enquadre antes a planta, a fachada ou a vista 3D que você quer.";

    /// <summary>
    /// Starts with a space so it can follow another sentence directly.
    /// </summary>
    public const string RenderBadView =
        " Vá para o Model (ou entre numa viewport do layout) e enquadre a planta ou a vista 3D.";

    /// <summary>
    /// A parenthesised fragment, written to sit inside a longer message.
    /// </summary>
    public const string RenderUnsuitable = "(desenho vazio ou mal enquadrado)";

    /// <summary>
    /// A lowercase sentence fragment that continues a request; it names the place_image tool, which
    /// the system prompt also covers.
    /// </summary>
    public const string PlaceOnSheetRequest =
        "num layout de apresentação com a ferramenta place_image. Se não houver um layout adequado, use um chamado \"Apresentação\" (a ferramenta cria o layout se ele não existir). Diga em qual layout ficou.";

    /// <summary>
    /// Readonly fixes only the array reference; its elements can still be replaced at run time.
    /// </summary>
    public static readonly string[] Examples =
    [
        "Crie as camadas ARQ-PAREDE, ARQ-PORTA, ARQ-JANELA e ARQ-TEXTO com cores e espessuras de um padrão de arquitetura",
        "Desenhe uma sala de 5 x 4 m (medidas internas) com paredes de 15 cm, uma porta de 80 cm e uma janela de 1,20 m",
        "Cote as paredes externas da planta",
        "Escreva a área de cada polilinha fechada da camada AMBIENTES no centro dela",
        "Liste as camadas e os blocos deste desenho e sugira o que organizar",
        "Faça uma planta humanizada desta vista com IA",
    ];
}
