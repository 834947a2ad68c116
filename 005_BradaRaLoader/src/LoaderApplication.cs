/*
 * Revit external application that stays loaded in the host. On startup it builds a ribbon tab
 * whose buttons run command classes in this assembly. It then loads the core from BradaRa.dll in
 * the same folder through `AddinLoadContext` and forwards `OnStartup` and `OnShutdown` to it. Each
 * command passes a fixed id to `Dispatch`, which hands it to the core when the core implements
 * `ICoreBridge`, or otherwise reports the saved startup error. Ribbon creation and core loading
 * sit in separate try blocks, so a failure in one does not stop the other. Static fields carry the
 * core instance, error text and icon list from startup to later command and theme calls.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace BradaRa.Loader;

public class LoaderApplication : IExternalApplication
{
    public const string CoreAssemblyName = "BradaRa";
    public const string CoreTypeName = "BradaRa.CoreApplication";
    public const string TabName = "Obmetra";
    /// <summary>
    /// Set only after the core type is created. `Dispatch` and `OnShutdown` both read it.
    /// </summary>
    private static IExternalApplication? _core;
    /// <summary>
    /// A core loading failure overwrites any ribbon failure stored here first.
    /// </summary>
    private static string? _startupError;

    // Ribbon buttons with drawn icons, kept here so the theme can repaint them when it changes.
    private static readonly List<(PushButton Button, Func<int, bool, BitmapSource> Icon)> RibbonIcons = new();

    public Result OnStartup(UIControlledApplication application)
    {
        // The loader's own path serves both as the assembly path for every button and as the
        // folder where the core is found.
        string loaderPath = typeof(LoaderApplication).Assembly.Location;
        string folder = Path.GetDirectoryName(loaderPath)!;

        try
        {
            // `CreateRibbon` must run first, because `ApplyRibbonIcons` paints only the buttons it
            // registered. The `ThemeChanged` handler repaints the same list later.
            CreateRibbon(application, loaderPath);
            ApplyRibbonIcons();
            application.ThemeChanged += (_, _) => ApplyRibbonIcons();
        }
        catch (Exception ex)
        {
            _startupError = "Falha ao criar a ribbon: " + ex.Message;
        }

        try
        {
            // Load the core in its own load context, so its dependencies resolve from its own folder.
            string corePath = Path.Combine(folder, "BradaRa.dll");
            var loadContext = new AddinLoadContext(corePath);
            // `throwOnError` turns a missing type into an exception for the catch below. The cast
            // succeeds only because the core sees the host's `IExternalApplication` type, shared
            // by the load context.
            var coreType = loadContext.LoadFromAssemblyPath(corePath).GetType(CoreTypeName, true)!;
            _core = (IExternalApplication)Activator.CreateInstance(coreType)!;
            // The core's startup result becomes the add-in's result.
            return _core.OnStartup(application);
        }
        catch (Exception ex)
        {
            // The full exception text is kept for the message `Dispatch` returns, while the dialog
            // shows only the short message.
            _startupError = ex.ToString();
            TaskDialog.Show(TabName,
                "Não foi possível carregar o plugin Obmetra.\n\n" + ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// If the core never loaded, shutdown reports success.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application) => _core?.OnShutdown(application) ?? Result.Succeeded;

    // The ribbon commands are forwarded to the core by name.
    internal static Result Dispatch(string commandId, ExternalCommandData data, ref string message)
    {
        // Fails both when `_core` is null and when the core lacks `ICoreBridge`. The stored error,
        // if any, is appended after a blank line.
        if (_core is not ICoreBridge bridge)
        {
            message = "O núcleo do Obmetra não foi carregado." + (_startupError != null ? "\n\n" + _startupError : string.Empty);
            return Result.Failed;
        }
        // `message` goes by ref so the core can set the text Revit shows on failure.
        return bridge.ExecuteCommand(commandId, data, ref message);
    }

    private static void CreateRibbon(UIControlledApplication application, string loaderPath)
    {
        // An `ArgumentException` from tab creation is ignored, so panels are added to the tab of
        // that name.
        try { application.CreateRibbonTab(TabName); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { }

        // Each button names this loader assembly and a class in it, so Revit can show and run the
        // button even when the core failed to load. `AlwaysAvailable` keeps the buttons enabled in
        // every context.
        var chatButton = new PushButtonData("BradaRa.Chat", "Assistente", loaderPath, typeof(ShowChatCommand).FullName)
        {
            ToolTip = "Abre o assistente Obmetra: descreva o que deseja modelar e ele executa no Revit.",
            LongDescription = "Aceita texto, imagens, PDFs e planilhas. Cada ação pode ser desfeita com Ctrl+Z. "
                + "No painel, as abas Render, Modelo, Ferramentas e Histórico reúnem as demais funções.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
        };

        var renderButton = new PushButtonData("BradaRa.Render", "Renderizar\nvista", loaderPath, typeof(RenderCommand).FullName)
        {
            ToolTip = "Abre a aba Render: imagem realista da vista ativa com IA, mantendo a arquitetura do modelo.",
            LongDescription = "Abra a vista 3D ou câmera que quer renderizar, escolha o estilo e clique em Renderizar. A aba também mostra a galeria de renders do projeto. Precisa estar conectado à sua conta Obmetra (Configurações > Conta).",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
        };

        var diagnoseButton = new PushButtonData("BradaRa.Diagnose", "Diagnóstico\ndo modelo", loaderPath, typeof(DiagnoseCommand).FullName)
        {
            ToolTip = "Análise com IA (usa créditos) do que está deixando o arquivo pesado. Não altera o modelo. Para o diagnóstico grátis, use a aba Ferramentas.",
            LongDescription = "Diagnóstico, Limpeza segura e Resumo do projeto sem IA e grátis ficam na aba Ferramentas do painel; os pedidos prontos ao assistente, na aba Modelo.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
        };

        var historyButton = new PushButtonData("BradaRa.History", "Histórico", loaderPath, typeof(HistoryCommand).FullName)
        {
            ToolTip = "Pedidos anteriores e alterações feitas pelo assistente neste projeto.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
        };
        var settingsButton = new PushButtonData("BradaRa.Settings", "Configurações", loaderPath, typeof(SettingsCommand).FullName)
        {
            ToolTip = "Conta, nível de raciocínio, aprovação, renderização e histórico.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
        };

        // `Register` pairs each created button with its icon factory for themed painting.
        Register(application.CreateRibbonPanel(TabName, "Assistente").AddItem(chatButton), Icons.Logo);
        Register(application.CreateRibbonPanel(TabName, "Renderização").AddItem(renderButton), Icons.Camera);
        // The Modelo panel is the only panel holding two buttons.
        var panel = application.CreateRibbonPanel(TabName, "Modelo");
        Register(panel.AddItem(diagnoseButton), Icons.Diagnose);
        Register(panel.AddItem(historyButton), Icons.History);
        Register(application.CreateRibbonPanel(TabName, "Ajustes").AddItem(settingsButton), Icons.Gear);
    }

    private static void Register(RibbonItem item, Func<int, bool, BitmapSource> icon)
    {
        // Items that are not push buttons are skipped and never get an icon.
        if (item is PushButton button) RibbonIcons.Add((button, icon));
    }

    private static void ApplyRibbonIcons()
    {
        bool dark = false;
        // If the theme query throws, the light icons are used.
        try { dark = UIThemeManager.CurrentTheme == UITheme.Dark; }
        catch { }
        foreach (var (button, icon) in RibbonIcons)
        {
            // Large slot 32px (ribbon button), normal slot 16px (stacked button).
            button.LargeImage = icon(32, dark);
            button.Image = icon(16, dark);
        }
    }
}

/// <summary>
/// Manual mode means Revit opens no transaction for these commands.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ShowChatCommand : IExternalCommand
{
    /// <summary>
    /// Each command class differs only in the id string it forwards.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => LoaderApplication.Dispatch("chat", commandData, ref message);
}

[Transaction(TransactionMode.Manual)]
public class DiagnoseCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => LoaderApplication.Dispatch("diagnose", commandData, ref message);
}

[Transaction(TransactionMode.Manual)]
public class RenderCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => LoaderApplication.Dispatch("render", commandData, ref message);
}

[Transaction(TransactionMode.Manual)]
public class HistoryCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => LoaderApplication.Dispatch("history", commandData, ref message);
}

[Transaction(TransactionMode.Manual)]
public class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => LoaderApplication.Dispatch("settings", commandData, ref message);
}

public class AlwaysAvailable : IExternalCommandAvailability
{
    /// <summary>
    /// Returns true whatever the document or selection, so the buttons stay enabled.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}

/// <summary>
/// Defined in the loader and shared with the core through the load context. The core application
/// must implement it for any ribbon command to run.
/// </summary>
public interface ICoreBridge
{
    Result ExecuteCommand(string commandId, ExternalCommandData commandData, ref string message);
}
