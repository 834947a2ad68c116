/*
 * Builds and maintains the add-in's tab in the AutoCAD ribbon. Start creates the tab at once if
 * the ribbon exists, or waits on ComponentManager.ItemInitialized until it does, and then listens
 * for system variable changes. Create checks the tab id first, so it can be called repeatedly.
 * Recreate rebuilds the tab when COLORTHEME changes, because the icons are bitmaps coloured at
 * build time. Each button carries a command id that the shared Handler passes to
 * LoaderApplication.Dispatch.
 */
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace BradaRa.Loader;

// Aba "Obmetra" na Faixa de Opções (ribbon) do AutoCAD, com botões de texto grande.
// Traz o logo da Obmetra nos ícones e usa as cores oficiais da marca (vide Brand.cs).
internal static class RibbonSetup
{
    /// <summary>
    /// Create, Recreate and the duplicate check all find the tab by this id, so the same value must
    /// be used throughout.
    /// </summary>
    private const string TabId = "BradaRa.Tab";

    public static void Start()
    {
        if (ComponentManager.Ribbon is not null)
        {
            Create();
        }
        else
        {
            // The ribbon may not exist yet when the add-in loads; OnItemInitialized unsubscribes
            // itself once it does.
            ComponentManager.ItemInitialized += OnItemInitialized;
        }

        // Ao trocar o ambiente (WSCURRENT) a aba é recolocada se faltar;
        // ao trocar o tema (COLORTHEME) ela é refeita com as cores do novo tema.
        Application.SystemVariableChanged += OnSystemVariableChanged;
    }

    private static void OnItemInitialized(object sender, RibbonItemEventArgs e)
    {
        if (ComponentManager.Ribbon is null)
        {
            return;
        }

        // Unsubscribing first stops later ribbon items from triggering further attempts.
        ComponentManager.ItemInitialized -= OnItemInitialized;
        Create();
    }

    private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
    {
        // Because Create does nothing when the tab is present, a workspace switch adds the tab
        // only when the new workspace lacks it.
        if (string.Equals(e.Name, "WSCURRENT", System.StringComparison.OrdinalIgnoreCase))
        {
            // mudou de ambiente: recoloca a aba se ela não existir nele
            Create();
            return;
        }

        if (string.Equals(e.Name, "COLORTHEME", System.StringComparison.OrdinalIgnoreCase))
        {
            // mudou o tema: refaz a aba com os ícones nas cores adequadas
            Recreate();
        }
    }

    private static void Recreate()
    {
        try
        {
            var ribbon = ComponentManager.Ribbon;
            var existing = ribbon?.FindTab(TabId);
            if (ribbon is null || existing is null)
            {
                return;
            }

            // The tab is removed and rebuilt rather than recoloured, because each icon is a frozen
            // bitmap. The active state is saved first so the user stays on the tab.
            var wasActive = existing.IsActive;
            ribbon.Tabs.Remove(existing);
            // After the removal Create finds no tab, so it builds a fresh one and reads IsDark
            // again.
            Create();

            if (wasActive)
            {
                var fresh = ribbon.FindTab(TabId);
                if (fresh is not null)
                {
                    fresh.IsActive = true;
                }
            }
        }
        catch
        {
            // refletir o tema em tempo real é só um aprimoramento visual
        }
    }

    private static bool IsDark()
    {
        try
        {
            // COLORTHEME 0 counts as dark and every other value as light; a missing or non-numeric
            // value also yields light.
            return System.Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0;
        }
        catch
        {
            return false; // na dúvida, o tema claro
        }
    }

    private static void Create()
    {
        try
        {
            var ribbon = ComponentManager.Ribbon;
            // Returning when the tab exists makes Create idempotent, which both the WSCURRENT
            // handler and Recreate rely on.
            if (ribbon is null || ribbon.FindTab(TabId) is not null)
            {
                return;
            }

            bool dark = IsDark();

            var tab = new RibbonTab { Title = Brand.Name, Id = TabId };

            // Each button gets a 32-pixel large image and a 16-pixel small one, both drawn for the
            // current theme.
            tab.Panels.Add(Panel("Assistente", Button(
                "BradaRa.Chat",
                "Assistente",
                "chat",
                Icons.Logo(32, dark),
                Icons.Logo(16, dark),
                "Abre o assistente Obmetra: descreva o que deseja desenhar e ele executa no AutoCAD. (comando OBMETRA)",
                "Aceita texto, imagens, PDFs e planilhas. No painel, as abas Render, Desenho, Ferramentas e Histórico reúnem as demais funções.")));

            tab.Panels.Add(Panel("Renderização", Button(
                "BradaRa.Render",
                "Renderizar\nvista",
                "render",
                Icons.Camera(32, dark),
                Icons.Camera(16, dark),
                "Abre a aba Render: imagem realista da vista atual com IA, mantendo o desenho. (comando OBMETRARENDER)",
                "Enquadre a planta ou a vista 3D que quer renderizar, escolha o estilo e clique em Renderizar. Precisa estar conectado à sua conta Obmetra (Configurações > Conta).")));

            // The Desenho panel holds two buttons; every other panel holds one.
            tab.Panels.Add(Panel("Desenho", Button(
                "BradaRa.Diagnose",
                "Diagnóstico\ndo desenho",
                "diagnose",
                Icons.Diagnose(32, dark),
                Icons.Diagnose(16, dark),
                "Análise com IA (usa créditos) do que está deixando o arquivo pesado. Não altera o desenho. Para o diagnóstico grátis, use a aba Ferramentas. (comando OBMETRADIAGNOSTICO)",
                "Diagnóstico, Limpeza segura e Resumo do desenho sem IA e grátis ficam na aba Ferramentas do painel; os pedidos prontos ao assistente, na aba Desenho."),
                Button(
                    "BradaRa.History",
                    "Histórico",
                    "history",
                    Icons.History(32, dark),
                    Icons.History(16, dark),
                    "Pedidos anteriores e alterações feitas pelo assistente neste desenho. (comando OBMETRAHISTORICO)",
                    null)));

            tab.Panels.Add(Panel("Ajustes", Button(
                "BradaRa.Settings",
                "Configurações",
                "settings",
                Icons.Gear(32, dark),
                Icons.Gear(16, dark),
                "Conta, nível de raciocínio, aprovação, renderização e histórico. (comando OBMETRACONFIG)",
                null)));

            // The tab is added only after all panels are built, so a failure while drawing icons
            // leaves no partial tab.
            ribbon.Tabs.Add(tab);
        }
        catch (System.Exception ex)
        {
            // When no document is active, a failure here is silent. Otherwise the command-line
            // message points the user to the OBMETRA command.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                $"\n{Brand.Name}: não foi possível criar a aba na ribbon ({ex.Message}). " +
                $"Use o comando OBMETRA.\n");
        }
    }

    /// <summary>
    /// Buttons appear in the panel in argument order.
    /// </summary>
    private static RibbonPanel Panel(string title, params RibbonButton[] buttons)
    {
        var source = new RibbonPanelSource { Title = title };
        foreach (var b in buttons)
        {
            source.Items.Add(b);
        }

        return new RibbonPanel { Source = source };
    }

    private static RibbonButton Button(string id, string text, string commandId,
        ImageSource large, ImageSource small, string tooltip, string description)
    {
        // Every button is large, with its text laid out vertically under the image. The command id
        // travels in CommandParameter, and all buttons share one handler.
        var button = new RibbonButton
        {
            Id = id,
            Text = text,
            ShowText = true,
            ShowImage = true,
            LargeImage = large,
            Image = small,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical, // o nome na vertical
            CommandParameter = commandId,   // comando enviado ao despachante
            CommandHandler = Handler.Instance
        };

        // The tooltip title joins the two-line label into one line, so "Renderizar\nvista" becomes
        // "Renderizar vista".
        button.ToolTip = new RibbonToolTip
        {
            Title = text.Replace("\n", " "),
            Content = tooltip,
            ExpandedContent = description    // o que aparece ao segurar o ponteiro
        };

        return button;
    }

    private sealed class Handler : ICommand
    {
        /// <summary>
        /// One stateless instance serves every button.
        /// </summary>
        public static readonly Handler Instance = new();

        /// <summary>
        /// The accessors do nothing because CanExecute never changes.
        /// </summary>
        public event System.EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The parameter is expected to be the clicked ribbon item. Anything else, or an item
            // without a string CommandParameter, is ignored.
            if (parameter is RibbonCommandItem item && item.CommandParameter is string commandId)
            {
                LoaderApplication.Dispatch(commandId);
            }
        }
    }
}
