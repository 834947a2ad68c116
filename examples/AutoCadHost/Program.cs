// Does AutoCAD's part for the add-in, on the stand-in AutoCAD API: opens a drawing, starts the
// loader (LoaderApplication.Initialize) from the built add-in folder, then runs the registered
// commands. It builds everywhere; it runs where WPF runs (Windows).
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using BradaRa.Loader;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        CadApp.DocumentManager.Add("acad.dwt");
        var loader = new LoaderApplication();
        loader.Initialize();

        var commands = typeof(LoaderApplication).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods().Select(m => (Type: t, Method: m, Attribute: m.GetCustomAttribute<CommandMethodAttribute>())))
            .Where(c => c.Attribute is not null);
        foreach (var (type, method, attribute) in commands)
        {
            Console.WriteLine("Comando " + attribute!.GlobalName);
            try { method.Invoke(Activator.CreateInstance(type), null); }
            catch (TargetInvocationException ex) { Console.WriteLine("  falhou: " + ex.InnerException?.Message); }
        }
        loader.Terminate();
    }
}
