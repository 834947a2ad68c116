/*
 * Tells the shared module windows which host program family they run in. The add-in's loader can
 * set HostFamily at start-up; when nobody did, it is worked out once from the host API assemblies
 * already loaded in the process (RevitAPI for Revit, acmgd/accoremgd for AutoCAD), and stays empty
 * when neither is there.
 */
namespace BradaRa.Agent.Normativo;

/// <summary>Famílias de programa hospedeiro.</summary>
public static class HostFamilies
{
    public const string Revit = "Revit";
    public const string AutoCad = "AutoCAD";
}

/// <summary>Contexto de carga dos módulos: em que programa o suplemento está rodando.</summary>
public static class ModuleLoader
{
    private static string? _hostFamily;

    /// <summary>Uma das <see cref="HostFamilies"/>; vazio quando não há programa reconhecido.</summary>
    public static string HostFamily
    {
        get => _hostFamily ??= Detect();
        set => _hostFamily = value ?? string.Empty;
    }

    private static string Detect()
    {
        var names = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name ?? string.Empty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (names.Contains("RevitAPI")) return HostFamilies.Revit;
        if (names.Contains("acmgd") || names.Contains("accoremgd")) return HostFamilies.AutoCad;
        return string.Empty;
    }
}
