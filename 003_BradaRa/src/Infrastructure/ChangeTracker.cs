using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using BradaRa.Agent;

using ApplicationFrame = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BradaRa.Infrastructure;

/// <summary>
/// Mantém a pilha de desfazer de cada projeto (um histórico por desenho) e a marca no histórico
/// nativo do AutoCAD para cada pedido. Vários desenhos abertos podem ser editados sem se misturar:
/// cada um tem o seu banco de dados e a sua própria pilha.
/// </summary>
public sealed class ChangeTracker
{
    private readonly CadDispatcher _dispatcher;

    /// <summary>Um histórico de desfazer: os pedidos do projeto, do mais antigo ao mais recente.</summary>
    private sealed class DocLog
    {
        /// <summary>
        /// Os pedidos com alteração ainda desfazível, do mais antigo ao mais recente. Um pedido sai
        /// quando é desfeito; uma atividade do usuário no desenho esvazia a pilha.
        /// </summary>
        public List<RequestChanges> Stack { get; } = [];

        /// <summary>Os pedidos com marca de UNDO ainda no histórico do AutoCAD, do mais antigo ao mais recente.</summary>
        public List<RequestChanges> Marks { get; } = [];
    }

    private readonly Dictionary<string, DocLog> _logs = [];

    /// <summary>Cada desenho acompanhado pelo rastreador, pelo seu banco de dados.</summary>
    private readonly Dictionary<nint, Document> _docs = [];

    /// <summary>
    /// Um número que cresce a cada alteração no desenho (objetos incluídos, alterados, apagados e
    /// recuperados, e outros elementos do catálogo). Vale como impressão digital da integridade do
    /// desenho: comparar dois valores mostra se alguém mexeu nele entre um e outro. Registros de
    /// viewport e de vista e os layouts não entram.
    /// </summary>
    private readonly Dictionary<nint, long> _revisions = [];

    public ChangeTracker(CadDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>O pedido cujas alterações de banco de dados de agora pertencem ao histórico dele.</summary>
    public RequestChanges? ActiveRequest { get; set; }

    /// <summary>Uma ferramenta está editando o banco de dados, no momento.</summary>
    public bool ExecutingTool => _scope is not null;

    /// <summary>Uma operação do próprio agente (como marcar o UNDO) está em curso; não conta como atividade do usuário.</summary>
    internal bool OwnOperation { get; set; }

    /// <summary>Começa a acompanhar os desenhos abertos e os que forem abertos depois.</summary>
    public void Attach()
    {
        DocumentCollection documents = ApplicationFrame.DocumentManager;

        foreach (Document doc in documents)
        {
            Hook(doc);
        }

        documents.DocumentCreated += (_, e) => Hook(e.Document);
        documents.DocumentToBeDestroyed += (_, e) => Unhook(e.Document);
        ApplicationFrame.SystemVariableChanged += OnSystemVariableChanged;
    }

    /// <summary>Acompanha um desenho: suas edições a pedidos do agente e as do usuário.</summary>
    private void Hook(Document doc)
    {
        if (doc is null)
        {
            return;
        }

        try
        {
            Database db = doc.Database;

            if (!_docs.TryAdd(db.UnmanagedObject, doc))
            {
                return;
            }

            doc.CommandWillStart += OnCommandWillStart;
            db.ObjectAppended += OnObjectAppended;
            db.ObjectModified += OnObjectModified;
            db.ObjectErased += OnObjectErased;
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao acompanhar o desenho " + doc.Name, ex);
        }
    }

    /// <summary>Solta as ligações do desenho que está fechando.</summary>
    private void Unhook(Document doc)
    {
        if (doc is null)
        {
            return;
        }

        try
        {
            Database db = doc.Database;

            doc.CommandWillStart -= OnCommandWillStart;
            db.ObjectAppended -= OnObjectAppended;
            db.ObjectModified -= OnObjectModified;
            db.ObjectErased -= OnObjectErased;
            _docs.Remove(db.UnmanagedObject);
            _revisions.Remove(db.UnmanagedObject);

            string? key = ProjectRef.KeyOf(doc);
            if (key is not null)
            {
                _logs.Remove(key);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao soltar o desenho " + doc.Name, ex);
        }
        finally
        {
            ProjectRef.Forget(doc);
        }
    }

    /// <summary>Quantas alterações o desenho do projeto teve até agora. Zero se o desenho não é acompanhado.</summary>
    public long Revision(string projectKey)
    {
        foreach (KeyValuePair<nint, Document> item in _docs)
        {
            if (ProjectRef.KeyOf(item.Value) == projectKey)
            {
                return _revisions.TryGetValue(item.Key, out long revision) ? revision : 0;
            }
        }

        return 0;
    }

    private DocLog Log(string key) => _logs.TryGetValue(key, out DocLog? log) ? log : _logs[key] = new DocLog();

    /// <summary>Abre o acompanhamento de uma ferramenta; chame antes de tocar o banco de dados.</summary>
    internal IDisposable BeginTool(Document doc, string toolName)
    {
        Scope scope = new(this, doc.Database, ProjectRef.KeyOf(doc) ?? string.Empty, toolName, LayoutBlocks(doc.Database));

        _scope = scope;

        return scope;
    }

    /// <summary>Fecha o acompanhamento; com alteração de verdade, vale como um passo do pedido.</summary>
    private void EndTool(Scope scope)
    {
        if (ReferenceEquals(_scope, scope))
        {
            _scope = null;
        }

        RequestChanges? request = scope.Request;

        if (request is null || !scope.Commit())
        {
            return;
        }

        request.Entries.Add(new TxEntry(scope.ToolName, request));

        // Um pedido pode rodar várias ferramentas; só entra na pilha do projeto uma vez.
        List<RequestChanges> stack = Log(scope.Key).Stack;

        if (stack.Count == 0 || !ReferenceEquals(stack[^1], request))
        {
            stack.Add(request);
        }
    }

    // Comandos que só olham o desenho, mudam a sua navegação ou o salvam (zoom, pan, medir, salvar...)
    // não contam como atividade do usuário; o resto invalida o histórico de desfazer do projeto.
    private static readonly HashSet<string> HarmlessCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "ZOOM", "PAN", "REGEN", "REGENALL", "REDRAW", "REDRAWALL",
        "3DORBIT", "3DFORBIT", "3DCORBIT", "3DPAN", "3DZOOM", "ORBIT", "NAVSWHEEL", "NAVBAR",
        "QSAVE", "SAVE", "COPYCLIP",
        "DIST", "MEASUREGEOM", "LIST", "ID", "AREA",
    };

    // Variáveis de sistema do desenho cuja mudança conta como atividade do usuário (o resto, como as
    // de zoom ou de impressão, é navegação ou configuração de saída e fica fora).
    private static readonly HashSet<string> DrawingVariables = new(StringComparer.OrdinalIgnoreCase)
    {
        "CLAYER", "CECOLOR", "CELTYPE", "CELWEIGHT", "CELTSCALE", "CANNOSCALE",
        "TEXTSTYLE", "DIMSTYLE", "LTSCALE", "PSLTSCALE", "MSLTSCALE", "TEXTSIZE", "DIMSCALE",
        "INSUNITS", "LUNITS", "LUPREC", "MEASUREMENT",
        "CMLSTYLE", "CTABLESTYLE", "CMLEADERSTYLE", "CETRANSPARENCY", "CPLOTSTYLE",
    };

    /// <summary>Os layouts do desenho, para não contar objetos das abas de papel como espaço de trabalho.</summary>
    private static HashSet<ObjectId> LayoutBlocks(Database db)
    {
        HashSet<ObjectId> spaces = [];

        try
        {
            using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
            DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);

            foreach (DBDictionaryEntry entry in layouts)
            {
                if (tr.GetObject(entry.Value, OpenMode.ForRead) is Layout layout)
                {
                    spaces.Add(layout.BlockTableRecordId);
                }
            }

            tr.Commit();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao ler os layouts do desenho", ex);
        }

        return spaces;
    }

    /// <summary>De que tipo o objeto é, para o resumo de uma ferramenta; null quando não é um elemento do catálogo.</summary>
    internal static string? Category(DBObject obj, HashSet<ObjectId> spaces)
    {
        switch (obj)
        {
            case Viewport:
                return null; // pedir zoom ou mudar o corte grava novas situações de viewport o tempo todo
            case Entity entity:
                if (spaces is not null && !entity.OwnerId.IsNull && !spaces.Contains(entity.OwnerId))
                {
                    return null; // objeto dentro de bloco; os que chamam o bloco já contam
                }

                return EntityCategory(entity);

            case LayerTableRecord:
                return "Camadas";
            case BlockTableRecord block when !block.IsLayout && !block.IsAnonymous && !block.IsFromExternalReference:
                return "Definições de bloco";
            case TextStyleTableRecord:
                return "Estilos de texto";
            case DimStyleTableRecord:
                return "Estilos de cota";
            case LinetypeTableRecord:
                return "Tipos de linha";
            case Layout:
                return "Layouts";
            default:
                return null;
        }
    }

    /// <summary>O nome do tipo de entidade na linguagem do agente.</summary>
    internal static string EntityCategory(Entity entity) => entity switch
    {
        Line => "Linhas",
        Polyline or Polyline2d or Polyline3d => "Polilinhas",
        Circle => "Círculos",
        Arc => "Arcos",
        Ellipse => "Elipses",
        Spline => "Splines",
        DBText or MText => "Textos",
        Table => "Tabelas",
        BlockReference => "Blocos",
        Dimension => "Cotas",
        Hatch => "Hachuras",
        Leader or MLeader => "Chamadas",
        RasterImage => "Imagens",
        Region => "Regiões",
        Solid3d => "Sólidos 3D",
        DBPoint => "Pontos",
        Xline or Ray => "Linhas de construção",
        _ => entity.GetType().Name,
    };

    private void OnObjectAppended(object? sender, ObjectEventArgs e) => OnObjectEvent(sender, e.DBObject, ChangeKind.Appended);

    private void OnObjectModified(object? sender, ObjectEventArgs e) => OnObjectEvent(sender, e.DBObject, ChangeKind.Modified);

    private void OnObjectErased(object? sender, ObjectErasedEventArgs e) => OnObjectEvent(sender, e.DBObject, e.Erased ? ChangeKind.Erased : ChangeKind.Unerased);

    /// <summary>Uma alteração no banco de dados: conta na revisão do desenho e a chancela (ou não) no pedido.</summary>
    private void OnObjectEvent(object? sender, DBObject obj, ChangeKind kind)
    {
        try
        {
            if (sender is not Database db)
            {
                return;
            }

            // A revisão do desenho vale como impressão digital da integridade dele: só anda com
            // alterações de verdade, pois ZOOM ou PAN também regravam registros de viewport e de
            // vista e layouts, e virariam falso positivo de "alguém mexeu em paralelo".
            if (obj is not (ViewportTableRecord or Layout or ViewTableRecord))
            {
                _revisions[db.UnmanagedObject] = _revisions.TryGetValue(db.UnmanagedObject, out long revision) ? ++revision : 1;
            }

            Scope? scope = _scope;
            if (scope is not null && scope.Db.UnmanagedObject == db.UnmanagedObject)
            {
                scope.Record(obj, kind);
                return;
            }

            if (OwnOperation || _dispatcher.Running || !_docs.TryGetValue(db.UnmanagedObject, out Document? doc))
            {
                return;
            }

            // Viewports ficam renormalizando na abertura de cada layout (ZOOMEXTENTS interno do ACAD /
            // REGENALL), o que dispara esses eventos sem ninguém mexer e apagaria histórico à toa.
            if (obj is not (ViewportTableRecord or Layout or ViewTableRecord or Viewport)) 
            {
                UserActivity(doc);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao registrar uma alteração do desenho", ex);
        }
    }

    /// <summary>Um comando do usuário num desenho acompanhado: fora os inofensivos, invalida o histórico de desfazer do projeto.</summary>
    private void OnCommandWillStart(object? sender, CommandEventArgs e)
    {
        try
        {
            if (OwnOperation || _dispatcher.Running || sender is not Document doc)
            {
                return;
            }

            string command = (e.GlobalCommandName ?? string.Empty).TrimStart('\'', '_', '.', '-', '#');

            if (command.StartsWith("OBMETRA", StringComparison.OrdinalIgnoreCase)
                || command.StartsWith("BRADARA", StringComparison.OrdinalIgnoreCase)
                || HarmlessCommands.Contains(command))
            {
                return;
            }

            UserActivity(doc);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao acompanhar um comando", ex);
        }
    }

    /// <summary>Uma variável de modo/estilo do desenho mudada por alguém: conta como atividade e invalida pedidos.</summary>
    private void OnSystemVariableChanged(object? sender, SystemVariableChangedEventArgs e)
    {
        try
        {
            if (OwnOperation || _dispatcher.Running || !DrawingVariables.Contains(e.Name))
            {
                return;
            }

            Document? doc = ApplicationFrame.DocumentManager.MdiActiveDocument;

            if (doc is not null)
            {
                UserActivity(doc);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao acompanhar uma variável do desenho", ex);
        }
    }

    private void UserActivity(Document doc)
    {
        string? key = ProjectRef.KeyOf(doc);

        if (key is null || !_logs.TryGetValue(key, out DocLog? log))
        {
            return;
        }

        log.Stack.Clear();
        log.Marks.Clear();
    }

    /// <summary>Marca um ponto de UNDO no desenho do pedido, para poder desfazê-lo como uma coisa só.</summary>
    internal async Task EnsureUndoMarkAsync(Document doc, RequestChanges request)
    {
        if (request.UndoMarkPlaced || request.UndoMarkProblem is not null)
        {
            return;
        }

        string? blocked = UndoUnavailableReason();

        if (blocked is not null)
        {
            request.UndoMarkProblem = blocked;
            return;
        }

        try
        {
            // _Mark grava uma entrada no histórico de desfazer.
            await DocumentCollectionExtension.ExecuteInCommandContextAsync(ApplicationFrame.DocumentManager, async _ =>
            {
                OwnOperation = true;

                try
                {
                    await doc.Editor.CommandAsync("_.UNDO", "_Mark");
                }
                finally
                {
                    OwnOperation = false;
                }
            }, null);

            request.UndoMarkPlaced = true;
            Log(request.ProjectKey).Marks.Add(request);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao colocar a marca de UNDO", ex);
            request.UndoMarkProblem = "Não foi possível marcar o início do pedido no histórico do AutoCAD (" + ex.Message + ").";
        }
    }

    /// <summary>Por que o UNDO do AutoCAD está bloqueado para um ponto de marca, ou null se dá para usá-lo.</summary>
    internal static string? UndoUnavailableReason()
    {
        int ctl;

        try
        {
            ctl = Convert.ToInt32(ApplicationFrame.GetSystemVariable("UNDOCTL"));
        }
        catch
        {
            return "Não foi possível ler a configuração do UNDO (UNDOCTL).";
        }

        if ((ctl & 1) == 0)
        {
            return "O UNDO está desligado neste AutoCAD (UNDO > Controle > Nenhum).";
        }

        if ((ctl & 2) != 0)
        {
            return "O UNDO está limitado a uma ação (UNDO > Controle > Um).";
        }

        if ((ctl & 8) != 0)
        {
            return "Há um grupo de UNDO aberto (UNDO > Início sem o Fim).";
        }

        return null;
    }

    /// <summary>Se o pedido ainda pode ser desfeito pelo botão; quando não, diz o que impede.</summary>
    public bool CanUndo(RequestChanges request, out string reason)
    {
        reason = string.Empty;

        if (request.Undone)
        {
            reason = "Este pedido já foi desfeito.";
            return false;
        }

        if (request.UndoAttempted)
        {
            reason = "Uma tentativa de desfazer este pedido não terminou. Para não desfazer trabalho seu, confira o desenho e use U (ou Ctrl+Z) ou REDO no AutoCAD.";
            return false;
        }

        if (!request.HasChanges)
        {
            reason = "Este pedido não alterou o desenho.";
            return false;
        }

        if (!request.UndoMarkPlaced)
        {
            reason = (request.UndoMarkProblem ?? "O início do pedido não foi marcado no histórico do AutoCAD.") + " Use U (ou Ctrl+Z) no AutoCAD para desfazer.";
            return false;
        }

        if (!_logs.TryGetValue(request.ProjectKey, out DocLog? log) || log.Stack.Count == 0 || !ReferenceEquals(log.Stack[^1], request) || !log.Marks.Contains(request))
        {
            reason = "Houve outras ações no desenho depois deste pedido (comandos, edições ou Desfazer). Para não desfazer trabalho seu, desfaça manualmente com U (ou Ctrl+Z) no AutoCAD.";
            return false;
        }

        return true;
    }

    /// <summary>Quantas passadas de UNDO desfazem os pedidos desta marca e todos os que vieram depois dela.</summary>
    internal int BacksNeeded(RequestChanges request)
    {
        List<RequestChanges> marks = Log(request.ProjectKey).Marks;
        int index = marks.IndexOf(request);

        return index < 0 ? 0 : marks.Count - index;
    }

    internal void Invalidate(string projectKey)
    {
        if (!_logs.TryGetValue(projectKey, out DocLog? log))
        {
            return;
        }

        log.Stack.Clear();
        log.Marks.Clear();
    }

    /// <summary>Depois de um desfazer pelo botão, tira da pilha o pedido e os que foram desfeitos junto com ele.</summary>
    internal void OnUndone(RequestChanges request)
    {
        request.Undone = true;

        if (!_logs.TryGetValue(request.ProjectKey, out DocLog? log))
        {
            return;
        }

        int index = log.Marks.IndexOf(request);

        if (index >= 0)
        {
            log.Marks.RemoveRange(index, log.Marks.Count - index);
        }

        log.Stack.Remove(request);
    }

    private Scope? _scope;

    /// <summary>
    /// O acompanhamento de uma ferramenta: as alterações feitas no banco de dados enquanto ela
    /// roda viram a fatia dela no pedido, que aparece na conversa. Viewports e objetos fora do
    /// modelo e das abas de papel (dentro de blocos) ficam fora das fatias.
    /// </summary>
    private sealed class Scope(ChangeTracker tracker, Database db, string key, string toolName, HashSet<ObjectId> spaces) : IDisposable
    {
        private readonly ChangeTracker _tracker = tracker;
        private readonly HashSet<ObjectId> _spaces = spaces;
        private readonly List<(ChangeKind Kind, long Handle, string Category)> _pending = [];

        public Database Db { get; } = db;
        public string Key { get; } = key;
        public string ToolName { get; } = toolName;

        public RequestChanges? Request { get; } = tracker.ActiveRequest?.ProjectKey == key ? tracker.ActiveRequest : null;

        /// <summary>Anota uma alteração, se o objeto é um elemento do catálogo e não de dentro de um bloco.</summary>
        public void Record(DBObject obj, ChangeKind kind)
        {
            if (Request is null)
            {
                return;
            }

            if (kind == ChangeKind.Appended && obj is BlockTableRecord block && block.IsLayout)
            {
                _spaces.Add(obj.ObjectId);
            }

            if (ChangeTracker.Category(obj, _spaces) is { } category)
            {
                _pending.Add((kind, obj.Handle.Value, category));
            }
        }

        /// <summary>Converte o anotado na fatia do pedido; devolve se de fato alterou o desenho.</summary>
        public bool Commit()
        {
            if (Request is null || _pending.Count == 0)
            {
                return false;
            }

            HashSet<long> added = [];
            Dictionary<long, (ChangeKind Kind, string Category)> last = [];

            foreach ((ChangeKind kind, long handle, string category) in _pending)
            {
                if (kind == ChangeKind.Appended)
                {
                    added.Add(handle);
                }

                last[handle] = (kind, category);
            }

            bool changed = false;

            foreach ((long handle, (ChangeKind kind, string category)) in last)
            {
                bool exists = Db.TryGetObjectId(new Handle(handle), out ObjectId id) && !id.IsNull && !id.IsErased;

                if (added.Contains(handle))
                {
                    // Feito e desfeito dentro da mesma ferramenta: não sobra nada.
                    if (!exists)
                    {
                        continue;
                    }

                    Request.RecordAdded(handle, category);
                }
                else if (kind == ChangeKind.Erased)
                {
                    if (exists)
                    {
                        continue;
                    }

                    Request.RecordErased(handle);
                }
                else
                {
                    if (!exists)
                    {
                        continue;
                    }

                    if (kind == ChangeKind.Unerased)
                    {
                        Request.RecordUnerased(handle, category);
                    }
                    else
                    {
                        Request.RecordModified(handle, category);
                    }
                }

                changed = true;
            }

            return changed;
        }

        public void Dispose() => _tracker.EndTool(this);
    }

    /// <summary>O que aconteceu com um objeto do desenho.</summary>
    private enum ChangeKind
    {
        /// <summary>Adicionado.</summary>
        Appended,
        Modified,
        Erased,
        Unerased, // Recuperado depois de apagado.
    }
}
