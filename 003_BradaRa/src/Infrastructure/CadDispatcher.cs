using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace BradaRa.Infrastructure;

/// <summary>
/// Ponte obrigatória entre o agente e o AutoCAD: toda a operação de CAD
/// roda dentro da UI Thread, com o documento travado.
/// </summary>
public sealed class CadDispatcher
{
    private System.Windows.Threading.Dispatcher? _ui;

    /// <summary>Liga o dispatcher à thread da UI.</summary>
    public void Initialize() => _ui ??= System.Windows.Threading.Dispatcher.CurrentDispatcher;

    public const string LockName = "BRADARA";

    private System.Windows.Threading.Dispatcher Ui =>
        _ui ?? throw new InvalidOperationException("Dispatcher do AutoCAD não inicializado.");

    /// <summary>True enquanto um pedido está em execução com o documento travado.</summary>
    public bool Running { get; private set; }

    /// <summary>
    /// Executa func dentro da UI thread com o documento travado.
    /// write=true trava para escrita; caso contrário, trava só para leitura.
    /// Se já estiver na UI thread (ex.: reentrância), executa direto.
    /// </summary>
    public async Task<T> InvokeAsync<T>(Func<Document?, T> func, bool write, CancellationToken cancellationToken)
    {
        if (!Ui.CheckAccess())
        {
            return await Ui.InvokeAsync(() => InvokeAsync(func, write, cancellationToken)).Task.Unwrap().ConfigureAwait(false);
        }

        await WaitIdleAsync(cancellationToken).ConfigureAwait(true);

        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            return func(null);
        }

        bool owner = !Running;
        Running = true;
        try
        {
            using DocumentLock? l = doc.LockDocument(write ? DocumentLockMode.Write : DocumentLockMode.Read, LockName, LockName, false);
            return func(doc);
        }
        finally
        {
            if (owner)
            {
                Running = false;
            }
        }
    }

    /// <summary>
    /// Aguarda o AutoCAD terminar o comando em curso antes de mutar.
    /// </summary>
    public async Task WaitIdleAsync(CancellationToken cancellationToken)
    {
        if (!Ui.CheckAccess())
        {
            await Ui.InvokeAsync(() => WaitIdleAsync(cancellationToken)).Task.Unwrap().ConfigureAwait(false);
            return;
        }
        DateTime noCommandSince = DateTime.MaxValue;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            if (!HasCommand(doc))
            {
                if (IsQuiescent(doc)) return;
                // Sem comando, mas o editor não está ocioso: espera no máximo 20 s.
                if (noCommandSince == DateTime.MaxValue) noCommandSince = DateTime.UtcNow;
                else if (DateTime.UtcNow - noCommandSince > TimeSpan.FromSeconds(20)) return;
            }
            else noCommandSince = DateTime.MaxValue;
            await Task.Delay(250, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>Executa func na thread da UI sem travar o documento.</summary>
    public async Task<T> OnUiAsync<T>(Func<Task<T>> func)
    {
        if (Ui.CheckAccess())
        {
            return await func().ConfigureAwait(true);
        }

        return await Ui.InvokeAsync(func).Task.Unwrap().ConfigureAwait(false);
    }

    private static bool HasCommand(Document doc)
    {
        try { return !string.IsNullOrEmpty(doc.CommandInProgress); }
        catch { return false; }
    }

    private static bool IsQuiescent(Document doc)
    {
        try { return doc.Editor.IsQuiescent; }
        catch { return true; }
    }
}
