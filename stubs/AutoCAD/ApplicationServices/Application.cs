// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// The host application: its documents, system variables (those kept in a drawing are read from and
// written to the active document's database; the rest live here), alerts and windows.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["COLORTHEME"] = (short)0,
            ["UNDOCTL"] = (short)5,
            ["WSCURRENT"] = "Drafting & Annotation",
        };

        public static DocumentCollection DocumentManager { get; } = new();

        /// <summary>The host's version (25.1 in the stand-in).</summary>
        public static Version Version { get; } = new(25, 1);

        public static Windows.Window MainWindow { get; } = new();

        public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged;

        /// <summary>The variable's value; throws for a name the stand-in does not know.</summary>
        public static object GetSystemVariable(string name)
        {
            if (DocumentManager.MdiActiveDocument?.Database is { } db && db.TryGetVariable(name, out var value))
            {
                return value!;
            }

            return Variables.TryGetValue(name, out var global)
                ? global
                : throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Unknown system variable '{name}'.");
        }

        /// <summary>Sets the variable and raises <see cref="SystemVariableChanged"/>.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            if (DocumentManager.MdiActiveDocument?.Database is { } db && db.TrySetVariable(name, value))
            {
                return;
            }

            if (!Variables.TryGetValue(name, out var current))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Unknown system variable '{name}'.");
            }

            Variables[name] = current is short ? Convert.ToInt16(value) : Convert.ToString(value) ?? string.Empty;
            RaiseSystemVariableChanged(name);
        }

        /// <summary>Shows the message (the stand-in writes it to the console).</summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine(message);

        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => formToShow.ShowDialog();

        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => formToShow.Show();

        internal static void RaiseSystemVariableChanged(string name) =>
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant()));
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application as <see cref="Core.Application"/>, for callers in this namespace.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged
        {
            add => Core.Application.SystemVariableChanged += value;
            remove => Core.Application.SystemVariableChanged -= value;
        }

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) => Name = name;

        public string Name { get; }
    }
}
