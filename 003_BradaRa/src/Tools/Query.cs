/*
 * Provides the shared pieces for filtered entity listings: enumerating entities of model space,
 * the current space or every layout; turning wildcard patterns into case-insensitive regexes;
 * testing entities against combined type, layer, block-name, text and window filters; and slicing
 * a list into a paged result. A caller builds a Filter from tool arguments, walks Entities inside
 * a transaction, and keeps entities for which Matches is true. It then hands the list to Page. The
 * transaction must stay open while the lazy Entities sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Listagem paginada de entidades por combinação de filtros (não usa SelectAll como captura).</summary>
internal static class Query
{
    /// <summary>Resultado paginado padrão: lista + total + offset + próxima página.</summary>
    public static Dictionary<string, object?> Page<T>(string listName, List<T> all, int offset, int limit,
        params (string Key, object? Value)[] extra)
    {
        // Skip and Take tolerate an offset past the end. For example, 45 items with offset 40 and
        // limit 10 gives 5 items, and offset 50 gives an empty view.
        var view = all.Skip(offset).Take(limit).ToList();
        var result = new Dictionary<string, object?>();
        // Extra pairs are written first, so an extra key such as "total" is overwritten by the
        // standard fields below.
        foreach (var (key, value) in extra) result[key] = value;
        result["total"] = all.Count;
        result["count"] = all.Count;
        result["offset"] = offset;
        result["returned"] = view.Count;
        result[listName] = view;
        // next_offset appears only when items remain after this page: 45 items, offset 0, limit 20
        // gives next_offset 20.
        if (offset + view.Count < all.Count) result["next_offset"] = offset + view.Count;
        return result;
    }

    /// <summary>Padrão * ?→ regex (ex.: código*). Nome exato sem curinga, com "contains=false".</summary>
    public static Regex Glob(string pattern, bool contains = false)
    {
        // Escape turns * and ? into \* and \?, which are then restored as .* and . respectively.
        // For example, "CODE*" becomes "CODE\*", then "CODE.*", and finally "^CODE.*$" after
        // anchoring.
        var body = Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".");
        bool hasWild = pattern.Contains('*') || pattern.Contains('?');
        // Anchoring forces a whole-string match; only contains=true without wildcards stays
        // unanchored, so "wall" then matches "outer wall".
        if (!contains || hasWild) body = "^" + body + "$";
        return new Regex(body, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Entidades nos espaços pedidos ("current", "all" ou, nos demais casos, o Model).</summary>
    public static IEnumerable<(Entity Entity, string Space)> Entities(Database db, Transaction tr, string space)
    {
        // Because the method contains yield return, the whole body, including this switch, runs
        // only when the caller enumerates, and tr must still be open then.
        var spaces = new List<(ObjectId IdBtr, string Name)>();
        switch (space.ToLowerInvariant())
        {
            // The current space is named after its layout when it is a layout block with a valid
            // layout id, and is called "Model" otherwise.
            case "current":
                var current = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)!;
                spaces.Add((current.ObjectId, current.IsLayout && current.LayoutId.IsValid
                    ? ((Layout)tr.GetObject(current.LayoutId, OpenMode.ForRead)!).LayoutName : "Model"));
                break;
            // Walking the layout dictionary includes model space and every paper-space layout, one
            // block table record per layout entry.
            case "all":
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)!;
                foreach (DBDictionaryEntry entry in dict)
                    if (tr.GetObject(entry.Value, OpenMode.ForRead) is Layout l)
                        spaces.Add((l.BlockTableRecordId, l.ModelType ? "Model" : l.LayoutName));
                break;
            // Any other value, including an unrecognised string, falls back to model space.
            default:
                spaces.Add((SymbolUtilityServices.GetBlockModelSpaceId(db), "Model"));
                break;
        }

        foreach (var (idBtr, name) in spaces)
        {
            var btr = (BlockTableRecord)tr.GetObject(idBtr, OpenMode.ForRead)!;
            // Objects in a block table record that are not entities are skipped by the type test.
            foreach (var objId in btr)
                if (tr.GetObject(objId, OpenMode.ForRead) is Entity entity) yield return (entity, name);
        }
    }

    /// <summary>Contagem de entidades por layer em todo o desenho (uma passada só).</summary>
    public static Dictionary<ObjectId, int> CountByLayer(Database db, Transaction tr)
    {
        var counts = new Dictionary<ObjectId, int>();
        // Uses the "all" enumeration so counts cover every layout; a layer with no entities gets
        // no key rather than a zero.
        foreach (var (entity, _) in Entities(db, tr, "all"))
            counts[entity.LayerId] = counts.TryGetValue(entity.LayerId, out var c) ? c + 1 : 1;
        return counts;
    }

    /// <summary>Filtros aplicados a cada entidade da listagem/captura.</summary>
    internal sealed class Filter
    {
        /// <summary>
        /// A null field means no filter of that kind, and Matches skips its check; _inside is
        /// meaningful only when _window is set.
        /// </summary>
        private readonly HashSet<string>? _types;
        private readonly List<Regex>? _layers;
        private readonly Regex? _block;
        private readonly string? _text;
        private readonly Extents3d? _window;
        private readonly bool _inside;

        public Filter(ToolArgs args)
        {
            var types = args.Strings("types");
            // Type names are trimmed and upper-cased to compare with Describe.DxfName results; an
            // empty list leaves _types null, so no filter.
            if (types.Count > 0) _types = new HashSet<string>(types.Select(t => t.Trim().ToUpperInvariant()));
            var layers = args.Strings("layers");
            // Glob runs with contains=false, so a layer name without wildcards must equal the
            // whole layer name, ignoring case.
            if (layers.Count > 0) _layers = layers.Select(l => Glob(l)).ToList();
            var block = args.OptString("block_name");
            if (block != null) _block = Glob(block);
            _text = args.OptString("text_contains");
            if (args.Get("window") is { } w)
            {
                var wa = new ToolArgs(w);
                var a = wa.Point("min"); var b = wa.Point("max");
                // min and max may arrive in either order and are normalised per axis. The Z range
                // is a quarter of double's span on each side, so only X and Y decide.
                _window = new Extents3d(new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), double.MinValue / 4),
                    new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), double.MaxValue / 4));
                // Any mode other than "inside", including no mode, selects the crossing test.
                _inside = string.Equals(wa.OptString("mode"), "inside", StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool Matches(Entity entity, Transaction tr)
        {
            if (_types != null)
            {
                var t = Describe.DxfName(entity);
                // Besides exact DXF names, three umbrella names are accepted: POLYLINE matches all
                // three polyline classes, DIMENSION any Dimension, and TEXT any DBText.
                bool ok = _types.Contains(t)
                          || (_types.Contains("POLYLINE") && entity is Polyline or Polyline2d or Polyline3d)
                          || (_types.Contains("DIMENSION") && entity is Dimension)
                          || (_types.Contains("TEXT") && entity is DBText);
                if (!ok) return false;
            }
            if (_layers != null && !_layers.Any(l => l.IsMatch(entity.Layer))) return false;
            // With a block filter set, an entity that is not a block reference never matches.
            if (_block != null && (entity is not BlockReference br || !_block.IsMatch(Describe.BlockName(br, tr)))) return false;
            // The substring search ignores case; an entity that yields no text at all fails the
            // filter.
            if (_text != null && !TextOf(entity, tr).Any(t => t.IndexOf(_text, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
            if (_window is { } w)
            {
                // An entity without bounds fails any window filter.
                if (Cad.Bounds(entity) is not Extents3d b) return false;
                // inside requires the bounds to lie wholly in the window, while crosses only needs
                // overlap. For example, with a window spanning X 0 to 10, bounds from X 8 to 12
                // cross but are not inside.
                bool inside = b.MinPoint.X >= w.MinPoint.X && b.MaxPoint.X <= w.MaxPoint.X
                              && b.MinPoint.Y >= w.MinPoint.Y && b.MaxPoint.Y <= w.MaxPoint.Y;
                bool crosses = b.MinPoint.X <= w.MaxPoint.X && b.MaxPoint.X >= w.MinPoint.X
                               && b.MinPoint.Y <= w.MaxPoint.Y && b.MaxPoint.Y >= w.MinPoint.Y;
                if (_inside ? !inside : !crosses) return false;
            }
            return true;
        }

        /// <summary>
        /// Yields the strings the text filter searches: a DBText's TextString, an MText's Text,
        /// each attribute's TextString on a block reference, or a dimension's DimensionText when
        /// non-empty. Other entity types yield nothing.
        /// </summary>
        private static IEnumerable<string> TextOf(Entity entity, Transaction tr)
        {
            switch (entity)
            {
                case DBText dbText: yield return dbText.TextString; break;
                case MText m: yield return m.Text; break;
                case BlockReference br:
                    foreach (ObjectId id in br.AttributeCollection)
                        if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference a) yield return a.TextString;
                    break;
                case Dimension dim:
                    if (!string.IsNullOrEmpty(dim.DimensionText)) yield return dim.DimensionText;
                    break;
            }
        }
    }
}
