/*
 * Inserts block references into a drawing space, importing a missing block definition from the
 * .dwg named in source_file. For each item, Execute resolves the block through BlockId and rejects
 * layout and xref records. It then creates the reference with rotation and the scale from Scale,
 * adds it to the space, and builds one attribute reference per non-constant attribute definition,
 * taking values from Attributes. Imported block names are collected and returned with the result
 * only when there are any. Tags supplied for attributes the block lacks produce a warning.
 * DescribeForApproval only reads the block table, to flag blocks that will be imported or are
 * missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Inserts block references, importing the block from a .dwg when it is missing.</summary>
public sealed class InsertBlocksTool : CadTool
{
    public override string Name => "insert_blocks";
    public override string DisplayName => "Inserir blocos";

    public override string Description =>
        "Insere blocos (INSERT) pelo nome, com posição, rotação, escala e valores dos atributos. "
        + "O bloco precisa existir no desenho (veja list_definitions kind=blocks) ou vir de um arquivo .dwg em source_file: "
        + "se o arquivo tiver um bloco com esse nome, ele é importado; senão, o arquivo inteiro vira o bloco. "
        + "Diferente do comando INSERT, a escala NÃO é ajustada pelas unidades: se o bloco foi desenhado em outra unidade, informe scale (ex.: bloco em mm num desenho em cm = 0.1).";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("inserts", S.Arr(S.ObjItem(
            S.Req("block", S.Str("Nome do bloco.")),
            S.Req("position", CadSchema.Point("Ponto de inserção.")),
            S.Opt("rotation", S.Num("Rotação em graus (padrão 0).")),
            S.Opt("scale", S.Any("Escala: um número ou [x, y, z] (padrão 1).")),
            S.Opt("attributes", new Dictionary<string, object?> { ["type"] = "object", ["description"] = "Valores dos atributos por TAG, ex.: {\"NOME\": \"SALA\", \"AREA\": \"12,50 m²\"}.", ["additionalProperties"] = new Dictionary<string, object?> { ["type"] = "string" } }),
            S.Opt("source_file", S.Str("Arquivo .dwg de onde importar o bloco, se ele ainda não existir no desenho.")),
            CadSchema.Layer,
            Draw.Color), "Inserções.")),
        CadSchema.Layer,
        Draw.Color,
        CadSchema.Space);

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args) => ctx.Read(tr =>
    {
        var items = args.Objects("inserts");
        var table = (BlockTable)tr.GetObject(ctx.Db.BlockTableId, OpenMode.ForRead);
        var lines = items.Select(i =>
        {
            var name = i.OptString("block") ?? "?";
            // A block missing from the drawing is marked as imported when a source_file is given,
            // otherwise as not existing; an existing block gets no mark.
            var missing = !table.Has(name) ? (i.OptString("source_file") is { } f ? $" (importado de {Path.GetFileName(f)})" : " (NÃO existe no desenho)") : "";
            return $"{name}{missing} em {Draw.Pt(i.Point("position"))}"
                + (i.OptDouble("rotation") is { } r && Math.Abs(r) > 1e-9 ? $", rotação {Approval.N(r, "0.##")}°" : "")
                + (i.OptString("scale") is { } s && s != "1" ? $", escala {s}" : "");
        });
        return new ApprovalText($"Inserir {items.Count} bloco(s)", Draw.LayersLine(ctx, items, args) + "\n" + Approval.Lines(lines, 15));
    });

    public override object? Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        var db = ctx.Db;
        var space = Cad.Space(db, tr, args);
        var handles = new List<string>();
        var warnings = new List<string>();
        var imported = new List<string>();
        foreach (var item in args.Objects("inserts"))
        {
            var name = item.String("block").Trim();
            var blockId = BlockId(db, tr, name, item.OptString("source_file"), imported);
            var record = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
            // Model/paper space records and external-reference blocks cannot be inserted as
            // ordinary blocks.
            if (record.IsLayout || record.IsFromExternalReference)
                throw new ToolException($"'{name}' não é um bloco que possa ser inserido.");

            var reference = new BlockReference(item.Point("position"), blockId);
            reference.SetDatabaseDefaults(db);
            reference.Rotation = Cad.ToRadians(item.OptDouble("rotation") ?? 0);
            reference.ScaleFactors = Scale(item);
            Cad.ApplyCommon(reference, db, tr, item, args, warnings);
            handles.Add(Cad.Add(space, tr, reference));

            // AutoCAD does not create attribute references automatically.
            var provided = Attributes(item);
            // Tags match case-insensitively. used records which supplied tags met a definition, so
            // the remainder can be reported.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in record)
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition def && !def.Constant)
                {
                    var attribute = new AttributeReference();
                    // Copies the definition's defaults placed by the reference's transform, so a
                    // tag without a supplied value keeps the definition's default text.
                    attribute.SetAttributeFromBlock(def, reference.BlockTransform);
                    if (provided.TryGetValue(def.Tag, out var value)) { attribute.TextString = value; used.Add(def.Tag); }
                    // Multiline attributes are refreshed after their text is set.
                    if (attribute.IsMTextAttribute) attribute.UpdateMTextAttribute();
                    // Appended only after Cad.Add has put the reference into the database, and
                    // each attribute is then registered with the transaction.
                    reference.AttributeCollection.AppendAttribute(attribute);
                    tr.AddNewlyCreatedDBObject(attribute, true);
                }
            var unknown = provided.Keys.Where(k => !used.Contains(k)).ToList();
            // This warning goes to ctx.Warnings, not the local list passed to ApplyCommon.
            if (unknown.Count > 0) ctx.Warnings.Add($"O bloco '{name}' não tem os atributos: {string.Join(", ", unknown)}.");
        }
        return Draw.Result(handles, warnings, ctx, imported.Count > 0 ? new { imported } : null);
    });

    /// <summary>
    /// No scale gives 1. A number gives a uniform scale. An array needs 2 or 3 values, and a
    /// missing z becomes 1: [2, 3] gives (2, 3, 1). Any value with magnitude below 1e-12 is
    /// rejected, while negative values pass.
    /// </summary>
    private static Scale3d Scale(ToolArgs item)
    {
        if (item.Get("scale") is not System.Text.Json.JsonElement s)
            return new Scale3d(1);
        if (s.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var v = s.EnumerateArray().Select(e => ToolArgs.ToDouble(e, "scale")).ToArray();
            if (v.Length is < 2 or > 3) throw new ToolException("'scale' deve ser um número ou [x, y, z].");
            if (v.Any(x => Math.Abs(x) < 1e-12)) throw new ToolException("A escala não pode ser zero.");
            return new Scale3d(v[0], v[1], v.Length == 3 ? v[2] : 1);
        }
        var n = ToolArgs.ToDouble(s, "scale");
        if (Math.Abs(n) < 1e-12) throw new ToolException("A escala não pode ser zero.");
        return new Scale3d(n);
    }

    private static Dictionary<string, string> Attributes(ToolArgs item)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Non-string values keep their raw JSON text, so 12 becomes "12" and true becomes "true".
        // A repeated name keeps its last value.
        if (item.Get("attributes") is { ValueKind: System.Text.Json.JsonValueKind.Object } o)
            foreach (var p in o.EnumerateObject())
                result[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
        return result;
    }

    private static ObjectId BlockId(Database db, Transaction tr, string name, string? sourceFile, List<string> imported)
    {
        // An existing block is used as is, even when source_file is also given.
        if (Cad.Existing((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead), tr, name) is { } existing)
            return existing;
        if (sourceFile == null)
            throw new ToolException("O bloco '" + name + "' não existe no desenho. Veja os blocos com list_definitions (kind=blocks) ou informe source_file com o .dwg do bloco.");

        // Surrounding spaces and double quotes are stripped from the path.
        var path = sourceFile.Trim().Trim('"');
        if (!File.Exists(path)) throw new ToolException("Arquivo não encontrado: " + path);

        // The name is checked before the file is opened, because either import path creates a
        // block with this name.
        try { SymbolUtilityServices.ValidateSymbolName(name, false); }
        catch (System.Exception) { throw new ToolException($"Nome de bloco inválido: '{name}'."); }

        // The source database is built without a document, so it starts empty and is then filled
        // from the file. CloseInput(true) loads it fully before it is queried.
        using var source = new Database(false, true);
        source.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
        source.CloseInput(true);
        var blockId = ObjectId.Null;
        using (var read = source.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)read.GetObject(source.BlockTableId, OpenMode.ForRead);
            if (blocks.Has(name)) blockId = blocks[name];
            read.Commit();
        }
        // WblockCloneObjects brings the block plus the layers, linetypes and
        // styles it uses into this drawing.
        if (!blockId.IsNull)
        {
            var ids = new ObjectIdCollection { blockId };
            // With DuplicateRecordCloning.Ignore, layers, linetypes and styles already in this
            // drawing under the same names are kept rather than overwritten.
            source.WblockCloneObjects(ids, db.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        }
        else
            db.Insert(name, source, true); // no named block: insert the whole file as a block
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Checked after either import path, so a failed import raises an error instead of
        // returning a missing id.
        if (!table.Has(name))
            throw new ToolException($"Não foi possível importar o bloco '{name}' de {Path.GetFileName(path)}.");
        imported.Add(name + " (" + Path.GetFileName(path) + ")");
        return table[name];
    }
}
