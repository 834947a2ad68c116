using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using BradaRa.Agent;

namespace BradaRa.Infrastructure
{
    // Uma transação do histórico de desfazer do Revit. Guarda o nome para cruzar com os eventos
    // de desfazer e o pedido dono (nulo quando a transação não veio de um tool).
    public sealed class TxEntry
    {
        public TxEntry(string name, RequestChanges? request)
        {
            Name = name;
            Request = request;
        }

        public string Name { get; }

        public RequestChanges? Request { get; }
    }

    // Tudo que um pedido mudou no modelo: as transações e os elementos, com o resumo por
    // categoria para mostrar no cartão ("15 vigas, 4 portas").
    public sealed class RequestChanges
    {
        private readonly HashSet<long> _added = new HashSet<long>();
        private readonly HashSet<long> _modified = new HashSet<long>();
        private readonly HashSet<long> _deleted = new HashSet<long>();

        // Categoria de cada id vivo no momento da mudança. O resumo é montado do rastro de
        // eventos, então consultar o documento na hora de exibir resumiria o que ele é agora.
        private readonly Dictionary<long, string> _categoryOf = new Dictionary<long, string>();

        public string Id { get; } = Guid.NewGuid().ToString("N");

        public List<TxEntry> Entries { get; } = new List<TxEntry>();

        public RequestChanges(string projectKey, string projectTitle)
        {
            ProjectKey = projectKey;
            ProjectTitle = projectTitle;
        }

        public string ProjectKey { get; }

        public string ProjectTitle { get; }

        public bool Undone { get; internal set; }

        public bool HasChanges => Entries.Count > 0;

        public IReadOnlyCollection<long> Added => _added;

        public IReadOnlyCollection<long> Modified => _modified;

        public int DeletedCount => _deleted.Count;

        public Dictionary<string, int> AddedByCategory() => CountBy(_added);

        public Dictionary<string, int> ModifiedByCategory() => CountBy(_modified);

        internal void Record(Document doc, DocumentChangedEventArgs e, TxEntry entry)
        {
            Entries.Add(entry);

            foreach (var id in e.GetAddedElementIds())
            {
                if (Remember(doc, id))
                {
                    _added.Add(id.Value);
                }
            }

            foreach (var id in e.GetModifiedElementIds())
            {
                if (!_added.Contains(id.Value) && Remember(doc, id))
                {
                    _modified.Add(id.Value);
                }
            }

            foreach (var id in e.GetDeletedElementIds())
            {
                if (_added.Remove(id.Value))
                {
                    continue;
                }

                _modified.Remove(id.Value);
                _deleted.Add(id.Value);
            }
        }

        // Guarda a categoria do id e avisa se ele aponta para um elemento com categoria que não
        // seja um tipo.
        private bool Remember(Document doc, ElementId id)
        {
            var element = doc.GetElement(id);

            var category = element?.Category?.Name;
            if (category is null || element is ElementType)
            {
                return false;
            }

            _categoryOf[id.Value] = category;
            return true;
        }

        private Dictionary<string, int> CountBy(IEnumerable<long> ids)
        {
            return ids
                .GroupBy(id => _categoryOf.TryGetValue(id, out var category) ? category : "Outros")
                .OrderByDescending(g => g.Count())
                .ToDictionary(g => g.Key, g => g.Count());
        }
    }

    // Liga cada pedido às transações que ele produziu no Revit, para o "Desfazer" do chat
    // desfazer só o que o pedido fez.
    public sealed class ChangeTracker
    {
        // Pilha de desfazer de um documento pelos nomes das transações: cada transação
        // confirmada entra no fim e cada desfazer tira a última.
        private sealed class DocLog
        {
            public List<TxEntry> Stack { get; } = new List<TxEntry>();

            // Vira verdadeiro quando a pilha deixa de refletir o histórico do Revit: desfazer que
            // não casa com o topo, refazer, sincronização com o central.
            public bool Unreliable { get; set; }
        }

        private readonly Dictionary<string, DocLog> _logs = new Dictionary<string, DocLog>();
        private readonly Dictionary<string, long> _revisions = new Dictionary<string, long>();

        // Espera pelo próximo desfazer do documento `_undoWaiterKey`, completada com os nomes
        // das transações desfeitas.
        private TaskCompletionSource<IList<string>>? _undoWaiter;
        private string? _undoWaiterKey;

        // Pedido que está executando agora na thread do Revit, e se um tool está em execução.
        // Só alterações feitas pelo tool caem no rastro, então uma mudança manual do usuário que
        // aconteça no mesmo pedido de chat não se agrega nele.
        public RequestChanges? ActiveRequest { get; set; }

        public bool ExecutingTool { get; set; }

        public void Attach(UIControlledApplication application)
        {
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ControlledApplication.DocumentSynchronizedWithCentral += (_, e) => Reset(e.Document);
            application.ControlledApplication.DocumentClosing += (_, e) => Forget(e.Document);
        }

        private DocLog Log(string key)
        {
            if (!_logs.TryGetValue(key, out var log))
            {
                _logs[key] = log = new DocLog();
            }

            return log;
        }

        private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                var key = ProjectRef.KeyOf(doc);
                if (key is null)
                {
                    return;
                }

                // Toda mudança do modelo avança a revisão do documento, venha de onde vier.
                _revisions[key] = Revision(key) + 1;

                var log = Log(key);
                var names = e.GetTransactionNames();

                switch (e.Operation)
                {
                    case UndoOperation.TransactionCommitted:
                        // Só é dono da transação o pedido ativo enquanto um tool executa no
                        // mesmo projeto.
                        var owner = ExecutingTool && ActiveRequest?.ProjectKey == key
                            ? ActiveRequest
                            : null;

                        var entry = new TxEntry(names.FirstOrDefault() ?? string.Empty, owner);
                        log.Stack.Add(entry);

                        if (log.Stack.Count > 3000)
                        {
                            log.Stack.RemoveRange(0, 1000);
                        }

                        owner?.Record(doc, e, entry);
                        break;

                    case UndoOperation.TransactionUndone:
                        if (log.Stack.Count > 0 && names.Contains(log.Stack[log.Stack.Count - 1].Name))
                        {
                            log.Stack.RemoveAt(log.Stack.Count - 1);
                        }
                        else
                        {
                            log.Unreliable = true;
                        }

                        if (_undoWaiterKey == key)
                        {
                            _undoWaiter?.TrySetResult(names);
                        }

                        break;

                    case UndoOperation.TransactionRedone:
                        // Refazer pelo próprio Revit muda o que o Undo vai desfazer: a contagem
                        // deixa de ser confiável.
                        log.Unreliable = true;

                        if (_undoWaiterKey == key)
                        {
                            _undoWaiter?.TrySetResult(names);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("Falha ao registrar alterações do documento", ex);
            }
        }

        // Depois de sincronizar com o central a pilha é esvaziada e deixa de ser confiável.
        private void Reset(Document doc)
        {
            var key = ProjectRef.KeyOf(doc);
            if (key is null)
            {
                return;
            }

            var log = Log(key);
            log.Stack.Clear();
            log.Unreliable = true;
        }

        private void Forget(Document doc)
        {
            var key = ProjectRef.KeyOf(doc);
            if (key is not null)
            {
                _logs.Remove(key);
            }
        }

        // Incrementa a cada mudança do modelo neste documento; quem guarda cálculos sobre o
        // modelo compara com a revisão em que calculou e refaz só quando ela avançou, venha a
        // mudança de um tool do assistente ou de edição manual no Revit.
        public long Revision(string projectKey)
            => _revisions.TryGetValue(projectKey, out var revision) ? revision : 0;

        // Só desfaz se o rastro ainda for inteiro: alterações feitas pelo pedido seguidas apenas
        // de outras alterações do próprio pedido. Com outra mudança (manual ou de outro pedido)
        // por cima, parar é o caminho seguro.
        public bool CanUndo(RequestChanges request, out string reason)
        {
            reason = string.Empty;

            if (request.Undone)
            {
                reason = "Este pedido já foi desfeito.";
                return false;
            }

            if (!request.HasChanges)
            {
                reason = "Este pedido não alterou o modelo.";
                return false;
            }

            if (!_logs.TryGetValue(request.ProjectKey, out var log) || log.Unreliable)
            {
                reason = "O histórico de desfazer do Revit mudou (refazer, sincronização com o " +
                         "central ou documento reaberto). Use Desfazer (Ctrl+Z) no Revit.";
                return false;
            }

            // As transações do pedido que o Revit ainda tem precisam estar seguidas, sem
            // interrupção, no topo da pilha.
            var own = 0;
            foreach (var entry in request.Entries)
            {
                if (log.Stack.Contains(entry))
                {
                    own++;
                }
            }

            if (own == 0)
            {
                reason = "As alterações deste pedido já foram desfeitas.";
                return false;
            }

            var start = log.Stack.Count - own;
            for (var i = start; i < log.Stack.Count; i++)
            {
                if (i < 0 || log.Stack[i].Request != request)
                {
                    reason = "Houve outras alterações no modelo depois deste pedido. Para não " +
                             "desfazer trabalho seu, desfaça manualmente pela lista do botão " +
                             "Desfazer do Revit.";
                    return false;
                }
            }

            return true;
        }

        public string? TopName(string projectKey)
        {
            return _logs.TryGetValue(projectKey, out var log) && log.Stack.Count > 0
                ? log.Stack[log.Stack.Count - 1].Name
                : null;
        }

        // Quantas transações suas ainda faltam dar Undo (zero se já desfez todas).
        public int RemainingSteps(RequestChanges request)
        {
            return _logs.TryGetValue(request.ProjectKey, out var log)
                ? request.Entries.Count(log.Stack.Contains)
                : 0;
        }

        public Task<IList<string>> WaitForUndoAsync(string projectKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<IList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _undoWaiter = tcs;
            _undoWaiterKey = projectKey;

            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            cts.Token.Register(() => tcs.TrySetCanceled());
            _ = tcs.Task.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);

            return tcs.Task;
        }
    }
}
