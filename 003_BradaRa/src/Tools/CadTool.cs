/*
 * Defines the base contract for CAD tools the AI can call, the contexts they run in, and lenient
 * parsing of their JSON arguments. A tool declares its name, schema and risk, and Execute receives
 * a CadContext that wraps the active document; Read and Write run a body inside one committed
 * transaction. Async tools cannot use Execute and send each AutoCAD step through the run function
 * given to AsyncCadContext, which gathers each step's warnings. ToolArgs accepts numbers sent as
 * strings and decimal commas, and throws ToolException naming the parameter when a required value
 * is missing or malformed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BradaRa.Infrastructure;

namespace BradaRa.Tools
{
    /// <summary>
    /// Base of every tool: subclasses supply Name, Description, Schema and Execute, and the virtual
    /// members default to a modifying tool that needs a document and takes the write lock, since
    /// NeedsWriteLock follows from Risk being Modifies.
    /// </summary>
    public abstract class CadTool
    {
        /// <summary>
        /// Technical name, also placed in the NotSupportedException message that async tools throw
        /// from Execute.
        /// </summary>
        public abstract string Name { get; }
        public abstract string Description { get; }

        /// <summary>Nome em português para exibir na interface e nos termos de aprovação (<see cref="Name"/> é o nome técnico que a IA usa).</summary>
        public virtual string DisplayName => Name;

        /// <summary>
        /// JSON Schema no formato do parâmetro <c>input_schema</c> da ferramenta, no Anthropic.
        /// </summary>
        public abstract Dictionary<string, object> Schema { get; }

        /// <summary>
        /// Returns the tool's result object; in AsyncCadTool this always throws, so callers must
        /// route async tools to ExecuteAsync instead.
        /// </summary>
        public abstract object Execute(CadContext context, ToolArgs args);

        /// <summary>Risco da ferramenta — decide se o usuário aprova antes de rodar (ver <see cref="ToolRisk"/>).</summary>
        public virtual ToolRisk Risk => ToolRisk.Modifies;
        public virtual bool RequiresDocument => true;

        /// <summary>
        /// Se a ferramenta pede confirmação sempre, antes de rodar.
        /// </summary>
        public virtual bool AlwaysConfirm => false;

        /// <summary>
        /// Se o comando precisa do bloqueio de escrita antes de rodar. Comando de
        /// leitura dispensa.
        /// </summary>
        public virtual bool NeedsWriteLock => Risk != ToolRisk.ReadOnly;

        /// <summary>
        /// Descrição do que esta ferramenta faria com os argumentos recebidos, para o termo de
        /// aprovação. O padrão mostra o nome de exibição e os argumentos em JSON.
        /// </summary>
        public virtual ApprovalText DescribeForApproval(CadContext context, ToolArgs args)
            => new ApprovalText(DisplayName, Approval.PrettyJson(args.Root), null);
    }

    /// <summary>
    /// Tools whose work spans awaits: Execute is sealed to throw, so the only working entry point
    /// is ExecuteAsync with an AsyncCadContext.
    /// </summary>
    public abstract class AsyncCadTool : CadTool
    {
        public abstract System.Threading.Tasks.Task<object> ExecuteAsync(AsyncCadContext context, ToolArgs args,
            System.Threading.CancellationToken cancellationToken);

        public sealed override object Execute(CadContext context, ToolArgs args)
            => throw new System.NotSupportedException(Name + " é assíncrona: use ExecuteAsync.");
    }

    /// <summary>
    /// Contexto de execução de uma ferramenta CAD. Tudo que toca banco de dados roda
    /// na thread principal do AutoCAD, serializado em um único job — ver <see cref="CadDispatcher"/>.
    /// </summary>
    public sealed class CadContext
    {
        /// <summary>
        /// doc may be null; the null is kept and only turns into a ToolException when Doc, Db or Ed
        /// is read.
        /// </summary>
        public CadContext(Document doc) { DocOrNull = doc; }

        /// <summary>Documento ativo, ou null. Use <see cref="Doc"/> quando for obrigatório.</summary>
        public Document DocOrNull { get; }

        /// <summary>
        /// Db and Ed both go through this getter, so every database or editor access shares the
        /// same no-drawing error, whose message asks for the user to open a drawing.
        /// </summary>
        public Document Doc => DocOrNull ?? throw new ToolException("Nenhum desenho aberto no AutoCAD. Peça ao usuário para abrir ou criar um desenho.");
        public Database Db => Doc.Database;
        public Editor Ed => Doc.Editor;

        /// <summary>Avisos para o usuário acumulados pela execução (ex.: camada estava desligada).</summary>
        public System.Collections.Generic.List<string> Warnings { get; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// The transaction is committed even for a read; if body throws, Commit is skipped and the
        /// using block disposes the transaction, which aborts it in AutoCAD.
        /// </summary>
        public T Read<T>(Func<Transaction, T> body)
        {
            using (Transaction t = Db.TransactionManager.StartTransaction())
            {
                T result = body(t);
                t.Commit();
                return result;
            }
        }

        /// <summary>
        /// Reading Doc first means a null document fails with the no-drawing message before the
        /// read-only check, and neither check opens a transaction.
        /// </summary>
        public T Write<T>(Func<Transaction, T> body)
        {
            if (Doc.IsReadOnly)
                throw new ToolException("O desenho está aberto somente para leitura.");
            using (Transaction t = Db.TransactionManager.StartTransaction())
            {
                T result = body(t);
                t.Commit();
                return result;
            }
        }
    }

    /// <summary>
    /// Contexto das ferramentas async: o trabalho de AutoCAD passa pela função de execução
    /// recebida, e os avisos de cada passo se acumulam aqui.
    /// </summary>
    public sealed class AsyncCadContext
    {
        /// <summary>
        /// Supplied by the caller: takes the write flag, the CAD body and the token, and returns
        /// the body's result boxed as object.
        /// </summary>
        private readonly Func<bool, Func<CadContext, object>, CancellationToken, Task<object>> _run;

        public AsyncCadContext(PluginSettings settings, string projectTitle,
            Func<bool, Func<CadContext, object>, CancellationToken, Task<object>> run)
        {
            Settings = settings;
            ProjectTitle = projectTitle;
            _run = run;
        }

        public PluginSettings Settings { get; }
        public string ProjectTitle { get; }
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// The body is wrapped so this step's context warnings are copied into Warnings whether it
        /// returns or throws, under a lock on the list; the boxed result is cast back to T, so run
        /// must hand back exactly what the body returned, and the await resumes on the captured
        /// context.
        /// </summary>
        public async Task<T> CadAsync<T>(Func<CadContext, T> body, bool write, CancellationToken cancellationToken)
            => (T)await _run(write, ctx =>
            {
                try { return body(ctx); }
                finally { lock (Warnings) Warnings.AddRange(ctx.Warnings); }
            }, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Envelope de argumentos recebidos do LLM, com helpers tolerantes (números vêm como string em alguns modelos).</summary>
    public sealed class ToolArgs
    {
        /// <summary>
        /// Any non-object root (array, string, number, null) is replaced by an empty object, so
        /// every lookup reports the parameter as missing instead of failing on the element kind.
        /// </summary>
        public ToolArgs(JsonElement root) { Root = root.ValueKind == JsonValueKind.Object ? root : JsonDocument.Parse("{}").RootElement; }
        public JsonElement Root { get; }

        /// <summary>
        /// A property set to JSON null counts as absent, so each required/optional helper treats
        /// null and omission the same way.
        /// </summary>
        public bool Has(string name) => Root.TryGetProperty(name, out var e) && e.ValueKind != JsonValueKind.Null && e.ValueKind != JsonValueKind.Undefined;
        /// <summary>
        /// Returns null for absent or JSON-null properties, never an element of kind Null.
        /// </summary>
        public JsonElement? Get(string name) => Has(name) ? Root.GetProperty(name) : (JsonElement?)null;

        public string String(string name)
            => OptString(name) ?? throw new ToolException($"Parâmetro obrigatório ausente: '{name}'.");

        /// <summary>
        /// Non-string values come back as raw JSON text, e.g. 5 gives "5" and true gives "true";
        /// blank or whitespace-only text becomes null, so String reports it as missing.
        /// </summary>
        public string OptString(string name)
        {
            if (!Has(name)) return null;
            var e = Root.GetProperty(name);
            string s = e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        public double Double(string name)
            => OptDouble(name) ?? throw new ToolException($"Parâmetro numérico obrigatório ausente: '{name}'.");

        public double? OptDouble(string name)
        {
            if (!Has(name)) return null;
            return ToDouble(Root.GetProperty(name), name);
        }

        /// <summary>
        /// The value is parsed as a double and rounded with Math.Round's default to-even rule, so
        /// 2.5 gives 2, 3.5 gives 4 and "12.7" gives 13.
        /// </summary>
        public int Int(string name, int defaultValue)
        {
            if (!Has(name)) return defaultValue;
            return (int)Math.Round(ToDouble(Root.GetProperty(name), name));
        }

        /// <summary>
        /// Strings use bool.TryParse, so "True" or "false" work case-insensitively and any other
        /// text falls back to defaultValue; numbers are true when non-zero, so 0 is false and 2 is
        /// true; arrays and objects give defaultValue.
        /// </summary>
        public bool Bool(string name, bool defaultValue = false)
        {
            if (!Has(name)) return defaultValue;
            var e = Root.GetProperty(name);
            switch (e.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.String:
                    return bool.TryParse(e.GetString(), out var b) ? b : defaultValue;
                case JsonValueKind.Number:
                    return e.GetDouble() != 0;
                default: return defaultValue;
            }
        }

        /// <summary>Ponto [x, y] ou [x, y, z]; nas unidades atuais do desenho.</summary>
        public Point3d Point(string name, double defaultZ = 0.0)
        {
            if (!Has(name)) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (ponto [x, y] nas unidades do desenho).");
            return ToPoint(Root.GetProperty(name), name, defaultZ);
        }

        /// <summary>
        /// Only absence gives null; a present but malformed point still throws.
        /// </summary>
        public Point3d? OptPoint(string name, double defaultZ = 0.0)
            => Has(name) ? ToPoint(Root.GetProperty(name), name, defaultZ) : (Point3d?)null;

        /// <summary>
        /// Each element is named like "points[2]" in errors so the bad entry is identified; an
        /// empty array yields an empty list, with no minimum count enforced here.
        /// </summary>
        public List<Point3d> Points(string name, double defaultZ = 0.0)
        {
            if (!Has(name)) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (lista de pontos [x, y]).");
            var arr = Root.GetProperty(name);
            if (arr.ValueKind != JsonValueKind.Array) throw new ToolException($"'{name}' deve ser uma lista de pontos.");
            var result = new List<Point3d>();
            int i = 0;
            foreach (var e in arr.EnumerateArray())
                result.Add(ToPoint(e, $"{name}[{i++}]", defaultZ));
            return result;
        }

        /// <summary>
        /// Absence gives an empty list, but a present non-array throws; item errors name the list,
        /// not the index.
        /// </summary>
        public List<double> Numbers(string name)
        {
            if (!Has(name)) return new List<double>();
            var arr = Root.GetProperty(name);
            if (arr.ValueKind != JsonValueKind.Array) throw new ToolException($"'{name}' deve ser uma lista de números.");
            var result = new List<double>();
            foreach (var e in arr.EnumerateArray()) result.Add(ToDouble(e, name));
            return result;
        }

        /// <summary>
        /// A single value not wrapped in an array counts as one handle; numbers pass their raw
        /// text, and every item goes through Cad.NormalizeHandle with the parameter name.
        /// </summary>
        public List<string> Handles(string name, bool required = true)
        {
            if (!Has(name))
            {
                if (required) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (lista de handles).");
                return new List<string>();
            }
            var arr = Root.GetProperty(name);
            IEnumerable<JsonElement> items = arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray() : new[] { arr };
            return items
                .Select(e => Cad.NormalizeHandle(e.ValueKind == JsonValueKind.String ? e.GetString() ?? string.Empty : e.GetRawText(), name))
                .ToList();
        }

        /// <summary>
        /// Each element becomes its own ToolArgs; because the constructor swaps non-objects for an
        /// empty object, a non-object element reads as having no properties.
        /// </summary>
        public List<ToolArgs> Objects(string name, bool required = true)
        {
            if (!Has(name))
            {
                if (required) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (lista).");
                return new List<ToolArgs>();
            }
            var arr = Root.GetProperty(name);
            if (arr.ValueKind != JsonValueKind.Array) throw new ToolException($"'{name}' deve ser uma lista.");
            var result = new List<ToolArgs>();
            foreach (var e in arr.EnumerateArray()) result.Add(new ToolArgs(e));
            return result;
        }

        /// <summary>
        /// A lone string becomes a one-item list; non-string array items keep their raw JSON text,
        /// e.g. ["a", 3] gives "a" and "3".
        /// </summary>
        public List<string> Strings(string name)
        {
            if (!Has(name)) return new List<string>();
            var arr = Root.GetProperty(name);
            if (arr.ValueKind == JsonValueKind.String) return new List<string> { arr.GetString() };
            if (arr.ValueKind != JsonValueKind.Array) throw new ToolException($"'{name}' deve ser uma lista de textos.");
            var result = new List<string>();
            foreach (var e in arr.EnumerateArray())
                result.Add(e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText());
            return result;
        }

        internal static Point3d ToPoint(JsonElement e, string name, double defaultZ)
        {
            double[] v;
            if (e.ValueKind == JsonValueKind.Array)
                v = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(e.EnumerateArray(), x => ToDouble(x, name)));
            else if (e.ValueKind == JsonValueKind.Object)
                v = new[] { ToDouble(e.GetProperty("x"), name), ToDouble(e.GetProperty("y"), name) }
                    .Concat(e.TryGetProperty("z", out var z) ? new[] { ToDouble(z, name) } : Array.Empty<double>())
                    .ToArray();
            else
                throw new ToolException($"'{name}' deve ser um ponto [x, y] ou [x, y, z] nas unidades do desenho.");
            // The count is checked after parsing, so [1] or [1, 2, 3, 4] fail here even when every
            // entry is numeric; [1, 2] with defaultZ 5 gives (1, 2, 5).
            if (v.Length < 2 || v.Length > 3) throw new ToolException($"'{name}' deve ter 2 ou 3 coordenadas.");
            return new Point3d(v[0], v[1], v.Length == 3 ? v[2] : defaultZ);
        }

        /// <summary>
        /// Strings have commas turned into dots and parse with the invariant culture, so "3,5"
        /// gives 3.5, while "1,000.5" becomes "1.000.5" and is rejected.
        /// </summary>
        internal static double ToDouble(JsonElement e, string name)
        {
            if (e.ValueKind == JsonValueKind.Number) return e.GetDouble();
            if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw new ToolException($"'{name}' deve ser numérico (recebido: {e.GetRawText()}).");
        }

        internal static long ToLong(JsonElement e, string name)
        {
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var l)) return l;
            if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out l)) return l;
            throw new ToolException($"'{name}' deve conter ids numéricos de elementos (recebido: {e.GetRawText()}).");
        }
    }
}
