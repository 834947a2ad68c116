using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BradaRa.Infrastructure
{
    /// <summary>
    /// Identifica um projecto Revit de forma estável entre sessões.
    /// O <c>GetHashCode</c> do Document não é fiável — muda a cada sessão.
    ///
    /// <para>Guardamos:</para>
    /// <list type="bullet">
    ///   <item><c>Key</c>: caminho UNC do ficheiro central (projecto partilhado) ou caminho do ficheiro; para projectos novos não guardados, o Título.</item>
    ///   <item><c>HistoryId</c>: <c>Document.CreationGUID</c>.</item>
    /// </list>
    /// </summary>
    public sealed class ProjectRef
    {
        public ProjectRef(string key, string title, string historyId, string path = null)
        {
            Key = key;
            Title = title;
            HistoryId = historyId;
            Path = path;
        }

        /// <summary>Identificador lógico (tab/history/rate). Estável entre sessões para o mesmo modelo local.</summary>
        public string Key { get; }
        public string Title { get; }
        /// <summary>CreationGUID no formato 'N' (32 hex sem traços); a chave quando não se consegue ler.</summary>
        public string HistoryId { get; }
        /// <summary>Caminho do ficheiro do documento, ou null se nunca foi guardado.</summary>
        public string Path { get; }

        public override bool Equals(object obj) =>
            obj is ProjectRef other && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override int GetHashCode() => Key.GetHashCode();

        /// <summary>
        /// Mapa Document → chave. A chave é guardada por instância viva e calculada
        /// na primeira leitura.
        /// </summary>
        private static readonly List<(Document Doc, string Key)> Known = new();

        /// <summary>
        /// Chave estável do documento — igual em sessões distintas para o mesmo modelo.
        /// Procura primeiro a instância registada; senão calcula-a (central → ficheiro → título).
        /// Comparação via <c>Equals</c> (Document sobrecarrega <c>==</c>).
        /// </summary>
        public static string KeyOf(Document doc)
        {
            if (doc == null || !doc.IsValidObject) return null;

            Known.RemoveAll(k => !k.Doc.IsValidObject);
            foreach (var (d, k) in Known)
                if (d.Equals((object)doc)) return k;

            var key = PathKey(doc);
            Known.Add((doc, key));
            return key;
        }

        /// <summary>UNC de central → caminho do ficheiro → título (não guardado).</summary>
        private static string PathKey(Document doc)
        {
            try
            {
                if (doc.IsWorkshared)
                {
                    var central = doc.GetWorksharingCentralModelPath();
                    if (central != null)
                        return "central:" + ModelPathUtils.ConvertModelPathToUserVisiblePath(central)
                            .ToLowerInvariant(); // Revit comparisons are case‐insensitive
                }
            }
            catch
            {
                // GetWorksharingCentralModelPath pode lançar se nunca foi salvo/carregado.
            }

            if (!string.IsNullOrEmpty(doc.PathName))
                return "file:" + doc.PathName.ToLowerInvariant();

            return "unsaved:" + doc.Title;
        }

        /// <summary>Constrói a referência guardando também o CreationGUID. Devolve
        /// <c>null</c> se o documento for nulo ou inválido.</summary>
        public static ProjectRef From(Document doc)
        {
            var key = KeyOf(doc);
            if (key == null) return null;

            string historyId;
            try { historyId = doc.CreationGUID.ToString("N"); }
            catch { historyId = key; } // fallback seguro em Document degradado

            return new ProjectRef(
                key,
                title: doc.Title,
                historyId: historyId,
                path: string.IsNullOrEmpty(doc.PathName) ? null : doc.PathName);
        }
    }
}
