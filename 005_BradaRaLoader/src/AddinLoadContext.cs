/*
 * Loads the core add-in assembly in its own non-collectible load context. The core's dependencies
 * resolve from its own deps.json or its folder. Host-owned assemblies (Revit API, ribbon UI, WPF)
 * and the loader itself are returned from the context that loaded the loader, so the core and the
 * host share one copy of `IExternalApplication` and `ICoreBridge`.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace BradaRa.Loader;

internal sealed class AddinLoadContext : AssemblyLoadContext
{
    private static readonly Assembly LoaderAssembly = typeof(AddinLoadContext).Assembly;
    /// <summary>
    /// The resolver reads the .deps.json beside the core assembly. Both managed and native lookups
    /// try it first.
    /// </summary>
    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _folder;
    private readonly AssemblyLoadContext _parent;

    public AddinLoadContext(string mainAssemblyPath) : base("BradaRa", isCollectible: false)
    {
        _resolver = new AssemblyDependencyResolver(mainAssemblyPath);
        _folder = Path.GetDirectoryName(mainAssemblyPath)!;
        // If no context is reported for the loader assembly, the default context is used as the
        // parent for shared assemblies.
        _parent = GetLoadContext(LoaderAssembly) ?? Default;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Matching the loader's name returns the already loaded instance directly. Because of
        // this, `ICoreBridge` seen by the core is the same type the loader tests for.
        if (string.Equals(assemblyName.Name, LoaderAssembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
            return LoaderAssembly;

        // Revit API/UI and WPF belong to the host. The loader instance also belongs to the host.
        if (IsShared(assemblyName.Name))
        {
            // A failed host lookup returns null, which leaves the runtime to try its default
            // resolution.
            try { return _parent.LoadFromAssemblyName(assemblyName); }
            catch { return null; }
        }

        string? managedPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (managedPath is null)
        {
            // Fallback for names missing from deps.json. For example, a request for Foo checks
            // Foo.dll in the core's folder.
            string sibling = Path.Combine(_folder, assemblyName.Name + ".dll");
            if (File.Exists(sibling)) managedPath = sibling;
        }
        return managedPath is null ? null : LoadFromAssemblyPath(managedPath);
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        string? nativePath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // `IntPtr.Zero` leaves native probing to the runtime's default rules.
        return nativePath is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(nativePath);
    }

    private static bool IsShared(string? name)
    {
        // Null or empty names count as shared, so `Load` never builds a path from a missing name.
        if (string.IsNullOrEmpty(name)) return true;
        // These are prefix matches, so RevitAPIUI is caught by RevitAPI as well.
        return name.StartsWith("RevitAPI", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("BradaRa.Loader", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("AdWindows", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("UIFramework", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PresentationFramework", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PresentationCore", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("WindowsBase", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("System.Xaml", StringComparison.OrdinalIgnoreCase);
    }
}
