// Does Revit's part for the add-in, on the stand-in Revit API: opens a project, starts the loader
// (LoaderApplication.OnStartup) from the built add-in folder, then runs the five ribbon commands
// through their command classes. It builds everywhere; it runs where WPF runs (Windows).
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BradaRa.Loader;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var app = new Application();
        var ui = new UIApplication(app);
        ui.Activate(app.CreateDocument("Casa", ""));
        var loader = new LoaderApplication();
        var controlled = new UIControlledApplication(ui);
        Console.WriteLine("OnStartup: " + loader.OnStartup(controlled));

        IExternalCommand[] commands =
            [new ShowChatCommand(), new DiagnoseCommand(), new RenderCommand(), new HistoryCommand(), new SettingsCommand()];
        foreach (var command in commands)
        {
            string message = string.Empty;
            var result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            Console.WriteLine($"{command.GetType().Name}: {result} {message}");
        }
        loader.OnShutdown(controlled);
    }
}
