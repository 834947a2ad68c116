/*
 * Loads the main add-in assembly from the loader's folder into its own AssemblyLoadContext and
 * drives it through the ICadCoreBridge interface. AutoCAD calls Initialize on LoaderApplication,
 * which builds the context, creates the core type by name and starts the ribbon. After that,
 * AutoCAD commands and ribbon buttons both go through Dispatch with a short command id. A failed
 * load is kept in static state, so later commands report the error instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core;
using Exception = System.Exception;

namespace BradaRa.Loader;

/// <summary>
/// Contexto dedicado do add-in. O carregador reside no contexto padrão; o core
/// permanece aqui (via sondagem de caminho), isolado das DLLs que o AutoCAD já
/// carregou. Compartilha Autodesk.* e o próprio carregador com o contexto padrão.
/// </summary>
internal sealed class AddinLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _folder;
    private readonly AssemblyLoadContext _parent;

    /// <summary>
    /// Because isCollectible is false, the context and everything loaded into it stay in memory
    /// until the process ends.
    /// </summary>
    public AddinLoadContext(string mainAssemblyPath)
        : base("BradaRa", isCollectible: false)
    {
        // The resolver reads the dependency manifest next to the main assembly to map assembly
        // names to files.
        _resolver = new AssemblyDependencyResolver(mainAssemblyPath);
        _folder = Path.GetDirectoryName(mainAssemblyPath);
        // The parent is whichever context holds the loader itself, or Default if none does.
        _parent = AssemblyLoadContext.GetLoadContext(LoaderAssembly) ?? AssemblyLoadContext.Default;
    }

    protected override Assembly Load(AssemblyName assemblyName)
    {
        // Returning the loader's own assembly keeps ICadCoreBridge a single type in both contexts.
        // If the core got a second copy, the cast in Initialize would fail.
        if (string.Equals(assemblyName.Name, LoaderAssembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
        {
            return LoaderAssembly;
        }

        if (IsShared(assemblyName.Name))
        {
            try
            {
                return _parent.LoadFromAssemblyName(assemblyName);
            }
            catch
            {
                // Returning null from Load lets the runtime fall back to the default context, so a
                // shared assembly the parent cannot load gets a second chance there.
                return null;
            }
        }

        // Other dependencies are resolved from the manifest first, then from a plain Name.dll in
        // the core's folder. If neither exists, null again defers to default resolution.
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        if (path is null)
        {
            var candidate = Path.Combine(_folder, assemblyName.Name + ".dll");
            if (File.Exists(candidate))
            {
                path = candidate;
            }
        }

        return path is null ? null : LoadFromAssemblyPath(path);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // A zero handle sends native libraries the manifest does not list to the default search.
        return path is null ? nint.Zero : LoadUnmanagedDllFromPath(path);
    }

    /// <summary>
    /// A null or empty name counts as shared. The test is a case-insensitive prefix match, so any
    /// name starting with "Ac" or "Ad", as well as the listed WPF, WinForms and drawing assemblies,
    /// comes from the parent rather than the core's folder.
    /// </summary>
    private static bool IsShared(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return true;
        }

        return name.StartsWith("Ac", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Ad", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Autodesk", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("BradaRa.AutoCAD.Loader", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("System.Windows.Forms", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("System.Drawing", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("WindowsFormsIntegration", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PresentationFramework", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PresentationCore", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("WindowsBase", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("System.Xaml", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly Assembly LoaderAssembly = typeof(AddinLoadContext).Assembly;
}

/// <summary>Carrega o core adaptativo em contexto isolado e o aciona.</summary>
public sealed class LoaderApplication : IExtensionApplication
{
    public const string CoreAssemblyName = "BradaRa.AutoCAD";
    public const string CoreTypeName = "BradaRa.CoreApplication";

    /// <summary>
    /// These fields are static, so every Commands instance and the ribbon handler see the same core
    /// and error text.
    /// </summary>
    private static ICadCoreBridge _core;
    private static string _startupError;

    public void Initialize()
    {
        var folder = Path.GetDirectoryName(typeof(LoaderApplication).Assembly.Location);

        try
        {
            var corePath = Path.Combine(folder, "BradaRa.AutoCAD.dll");
            var context = new AddinLoadContext(corePath);
            var assembly = context.LoadFromAssemblyPath(corePath);
            // throwOnError makes a missing type fail here, and the catch turns that failure into
            // _startupError.
            _core = (ICadCoreBridge)Activator.CreateInstance(assembly.GetType(CoreTypeName, throwOnError: true));
            _core.Initialize();
        }
        catch (Exception ex)
        {
            // On any failure the core is left null, which Dispatch treats as the signal to show
            // the stored error.
            _core = null;
            _startupError = ex.ToString();
        }

        try
        {
            // The ribbon starts even when the core failed, so its buttons can still surface the
            // load error.
            RibbonSetup.Start();
        }
        catch (Exception ex)
        {
            // A core error takes precedence over the ribbon error. The alert appears only if the
            // core loaded; otherwise the core error is shown the first time a command runs.
            if (_startupError is null)
            {
                _startupError = "Falha ao criar a ribbon: " + ex.Message;
            }

            if (_core is not null)
            {
                AcAp.Application.ShowAlertDialog("Obmetra: " + _startupError);
            }
        }
    }

    public void Terminate()
    {
        try
        {
            // Exceptions during shutdown are swallowed.
            _core?.Terminate();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every path ends here with one of "chat", "render", "diagnose", "history" or "settings".
    /// Exceptions from the core are caught and shown as an alert instead of propagating to AutoCAD.
    /// </summary>
    internal static void Dispatch(string commandId)
    {
        if (_core is null)
        {
            AcAp.Application.ShowAlertDialog(
                "Não foi possível carregar o plugin Obmetra." +
                (_startupError is null ? string.Empty : "\n\n" + _startupError));
            return;
        }

        try
        {
            _core.ExecuteCommand(commandId);
        }
        catch (Exception ex)
        {
            AcAp.Application.ShowAlertDialog("Obmetra: " + ex.Message);
        }
    }
}

/// <summary>Comandos do AutoCAD registrados pelo carregador estável.</summary>
public sealed class Commands
{
    /// <summary>
    /// Each id has two command names; for example, OBMETRA and BRADARA both send "chat".
    /// </summary>
    [CommandMethod("OBMETRA")]
    public void ShowChat() => LoaderApplication.Dispatch("chat");

    [CommandMethod("OBMETRARENDER")]
    public void Render() => LoaderApplication.Dispatch("render");

    [CommandMethod("OBMETRADIAGNOSTICO")]
    public void Diagnose() => LoaderApplication.Dispatch("diagnose");

    [CommandMethod("OBMETRAHISTORICO")]
    public void History() => LoaderApplication.Dispatch("history");

    [CommandMethod("OBMETRACONFIG")]
    public void Settings() => LoaderApplication.Dispatch("settings");

    [CommandMethod("BRADARA")]
    public void ShowChatLegacy() => LoaderApplication.Dispatch("chat");

    [CommandMethod("BRADARARENDER")]
    public void RenderLegacy() => LoaderApplication.Dispatch("render");

    [CommandMethod("BRADARADIAGNOSTICO")]
    public void DiagnoseLegacy() => LoaderApplication.Dispatch("diagnose");

    [CommandMethod("BRADARAHISTORICO")]
    public void HistoryLegacy() => LoaderApplication.Dispatch("history");

    [CommandMethod("BRADARACONFIG")]
    public void SettingsLegacy() => LoaderApplication.Dispatch("settings");
}
