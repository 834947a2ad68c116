/*
 * Runs one mutation inside a named Revit transaction with a failures preprocessor attached, and
 * returns the warning texts Revit raised during commit. ToolContext.Transaction calls Run and
 * appends that list to its own Warnings. Exceptions from the body roll the transaction back and
 * propagate unchanged. Error-level failures found at commit make Revit roll back and surface as a
 * ToolException listing their texts.
 */
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>
/// Execução de mutações Revit com contrato seguro:
/// transação de nome curto e amigável (vira item de Desfazer do Revit),
/// avisos do Revit promovidos a avisos da resposta da tool, e erros revertidos.
/// </summary>
public static class Tx
{
    public static List<string> Run(Document doc, string name, Action body)
    {
        // Checked before any transaction is created, so a read-only document fails fast with a
        // Portuguese message.
        if (doc.IsReadOnly) throw new ToolException("O documento está somente leitura.");
        var collector = new FailureCollector();
        using var transaction = new Transaction(doc, "Obmetra: " + name);
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(collector);
        // Failures are cleared after a rollback, so Revit does not keep them pending for the user.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);

        // If Start does not report Started, the using declaration still disposes the transaction
        // when the exception leaves Run.
        if (transaction.Start() != TransactionStatus.Started)
            throw new ToolException("Não foi possível iniciar uma transação (o Revit pode estar em modo de edição ou com um diálogo aberto).");
        try
        {
            body();
        }
        catch
        {
            // The status guard avoids rolling back a transaction that is no longer in the Started
            // state.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            throw;
        }

        // Commit runs the FailureCollector. When it returns ProceedWithRollBack, the commit status
        // is not Committed and the branch below throws.
        var status = transaction.Commit();
        if (status != TransactionStatus.Committed)
        {
            // If no error text was collected, the status name alone explains the rollback.
            var detail = collector.Errors.Count > 0 ? string.Join("; ", collector.Errors) : status.ToString();
            throw new ToolException("O Revit desfez a operação por causa de erros: " + detail);
        }
        return collector.Warnings;
    }

    /// <summary>
    /// Sorts each failure message by severity: warnings are recorded once per distinct text, and
    /// anything else counts as an error.
    /// </summary>
    private sealed class FailureCollector : IFailuresPreprocessor
    {
        public List<string> Warnings { get; } = new();
        public List<string> Errors { get; } = new();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            bool hasErrors = false;
            foreach (var m in failuresAccessor.GetFailureMessages())
            {
                var text = m.GetDescriptionText();
                if (m.GetSeverity() == FailureSeverity.Warning)
                {
                    if (!Warnings.Contains(text)) Warnings.Add(text);
                    // Deleted warnings no longer block the commit or appear in Revit's own failure
                    // handling. Their text survives only in Warnings.
                    failuresAccessor.DeleteWarning(m);
                }
                else
                {
                    hasErrors = true;
                    if (!Errors.Contains(text)) Errors.Add(text);
                }
            }
            // A single error-level message rolls back the whole transaction, whatever warnings
            // came with it.
            return hasErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
