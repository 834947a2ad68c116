/*
 * Turns a drawing entity into a dictionary of plain values for output: handle, DXF type, layer,
 * any appearance that differs from ByLayer, type-specific geometry, and sometimes a bounding box.
 * Entity fills the common keys and then delegates to AddGeometry, which switches on the runtime
 * type. A geometry failure becomes a geometry_error entry instead of aborting the description. The
 * detailed flag widens the output: more polyline vertices, full MText text and contents, dynamic
 * block properties and a guaranteed bounds attempt. The caller's transaction is used for every
 * read of related objects such as block definitions, attributes and image definitions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>
/// Descrição de entidades em dados simples: tipo, camada, aparência, geometria principal e caixa.
/// </summary>
internal static class Describe
{
    /// <summary>Nome DXF do tipo da entidade (ex.: LINE, LWPOLYLINE, INSERT, HATCH).</summary>
    public static string DxfName(Entity entity)
    {
        // If the RX class lookup throws, the CLR type name upper-cased stands in, so a Line would
        // read "LINE".
        try { return entity.GetRXClass().DxfName; } catch { return entity.GetType().Name.ToUpperInvariant(); }
    }

    public static Dictionary<string, object> Entity(Entity entity, Transaction tr, bool detailed)
    {
        var d = new Dictionary<string, object>
        {
            ["handle"] = Cad.H(entity.ObjectId),
            ["type"] = DxfName(entity),
            ["layer"] = entity.Layer
        };
        // Appearance keys appear only when they differ from ByLayer (or when hidden), so typical
        // entities produce short output.
        if (!entity.Color.IsByLayer) d["color"] = Cad.ColorText(entity.Color);
        if (!string.Equals(entity.Linetype, "ByLayer", StringComparison.OrdinalIgnoreCase)) d["linetype"] = entity.Linetype;
        if (entity.LineWeight != LineWeight.ByLayer) d["lineweight"] = Cad.LineWeightText(entity.LineWeight);
        if (!entity.Visible) d["visible"] = false;

        // Catching here keeps the common keys even when a geometry property throws for an unusual
        // entity.
        try { AddGeometry(d, entity, tr, detailed); }
        catch (System.Exception ex) { d["geometry_error"] = ex.Message; }

        // In detailed mode bounds are added for any entity that still lacks them, even one already
        // located by start, center, position or points.
        if (!d.ContainsKey("bounds") && detailed)
        {
            Extents3d? bb = Cad.Bounds(entity);
            if (bb.HasValue) d["bounds"] = new { min = Cad.P(bb.Value.MinPoint), max = Cad.P(bb.Value.MaxPoint) };
        }
        return d;
    }

    private static void AddGeometry(Dictionary<string, object> d, Entity entity, Transaction tr, bool detailed)
    {
        switch (entity)
        {
            case Line l:
                d["start"] = Cad.P(l.StartPoint);
                d["end"] = Cad.P(l.EndPoint);
                d["length"] = Cad.R(l.Length, 4);
                d["angle"] = Cad.ToDegrees(l.Angle);
                break;

            case Polyline p:
                d["closed"] = p.Closed;
                d["vertices"] = p.NumberOfVertices;
                d["length"] = Cad.R(p.Length, 4);
                if (p.Closed) d["area"] = Cad.R(p.Area, 4);
                if (Math.Abs(p.Elevation) > 1e-9) d["elevation"] = Cad.R(p.Elevation, 4);
                try { if (p.ConstantWidth > 0) d["width"] = Cad.R(p.ConstantWidth, 4); } catch { }
                // Non-detailed output lists at most 8 vertices; a 20-vertex polyline yields 8
                // points plus points_truncated.
                int max = detailed ? 500 : 8;
                var pts = new List<double[]>();
                var bulges = new List<double>();
                for (int i = 0; i < Math.Min(p.NumberOfVertices, max); i++)
                {
                    Point2d q = p.GetPoint2dAt(i);
                    pts.Add(new[] { Cad.R(q.X, 4), Cad.R(q.Y, 4) });
                    bulges.Add(Cad.R(p.GetBulgeAt(i), 6));
                }
                d["points"] = pts;
                // Bulges are emitted only if some vertex has a nonzero bulge, so a straight-edged
                // polyline omits the list.
                if (bulges.Any(b => Math.Abs(b) > 1e-9)) d["bulges"] = bulges;
                if (p.NumberOfVertices > max) d["points_truncated"] = true;
                break;

            case Polyline2d:
            case Polyline3d:
                var c = (Curve)entity;
                d["closed"] = c.Closed;
                // These legacy polylines report length as the curve distance at the end parameter.
                d["length"] = Cad.R(c.GetDistanceAtParameter(c.EndParam), 4);
                if (c.Closed) d["area"] = Cad.R(c.Area, 4);
                break;

            case Circle ci:
                d["center"] = Cad.P(ci.Center);
                d["radius"] = Cad.R(ci.Radius, 4);
                // The area is computed from the radius as πr² rather than read from the entity.
                d["area"] = Cad.R(Math.PI * ci.Radius * ci.Radius, 4);
                break;

            case Arc a:
                d["center"] = Cad.P(a.Center);
                d["radius"] = Cad.R(a.Radius, 4);
                d["start_angle"] = Cad.ToDegrees(a.StartAngle);
                d["end_angle"] = Cad.ToDegrees(a.EndAngle);
                d["length"] = Cad.R(a.Length, 4);
                break;

            case Ellipse e:
                d["center"] = Cad.P(e.Center);
                d["major_axis"] = new[] { Cad.R(e.MajorAxis.X, 4), Cad.R(e.MajorAxis.Y, 4), Cad.R(e.MajorAxis.Z, 4) };
                d["ratio"] = Cad.R(e.RadiusRatio, 4);
                break;

            case Spline s:
                d["closed"] = s.Closed;
                d["length"] = Cad.R(s.GetDistanceAtParameter(s.EndParam), 4);
                break;

            case DBText t:
                d["text"] = t.TextString;
                d["position"] = Cad.P(t.Position);
                d["height"] = Cad.R(t.Height, 4);
                if (Math.Abs(t.Rotation) > 1e-9) d["rotation"] = Cad.ToDegrees(t.Rotation);
                d["style"] = t.TextStyleName;
                if (t.Justify != AttachmentPoint.BaseLeft) d["justify"] = t.Justify.ToString();
                break;

            case MText m:
                string txt = m.Text;
                // Outside detailed mode, text longer than 200 characters is cut to 200 and
                // followed by an ellipsis.
                d["text"] = detailed || txt.Length <= 200 ? txt : txt.Substring(0, 200) + "…";
                if (detailed) d["contents"] = m.Contents;
                d["position"] = Cad.P(m.Location);
                d["height"] = Cad.R(m.TextHeight, 4);
                if (m.Width > 0) d["width"] = Cad.R(m.Width, 4);
                if (Math.Abs(m.Rotation) > 1e-9) d["rotation"] = Cad.ToDegrees(m.Rotation);
                d["style"] = m.TextStyleName;
                break;

            case Table tb:
                d["rows"] = tb.Rows.Count;
                d["columns"] = tb.Columns.Count;
                d["position"] = Cad.P(tb.Position);
                break;

            case BlockReference bref:
                d["block"] = BlockName(bref, tr);
                d["position"] = Cad.P(bref.Position);
                if (Math.Abs(bref.Rotation) > 1e-9) d["rotation"] = Cad.ToDegrees(bref.Rotation);
                Scale3d sc = bref.ScaleFactors;
                // Scale is listed only when some factor differs from 1 by more than 1e-9, which
                // treats tiny floating noise as unscaled.
                if (Math.Abs(sc.X - 1) > 1e-9 || Math.Abs(sc.Y - 1) > 1e-9 || Math.Abs(sc.Z - 1) > 1e-9)
                    d["scale"] = new[] { Cad.R(sc.X, 4), Cad.R(sc.Y, 4), Cad.R(sc.Z, 4) };
                var atts = new Dictionary<string, string>();
                foreach (ObjectId id in bref.AttributeCollection)
                    if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference ar) atts[ar.Tag] = ar.TextString;
                if (atts.Count > 0) d["attributes"] = atts;
                if (detailed && bref.IsDynamicBlock)
                {
                    var props = new Dictionary<string, object>();
                    foreach (DynamicBlockReferenceProperty prop in bref.DynamicBlockReferencePropertyCollection)
                        if (prop.PropertyName != "Origin") props[prop.PropertyName] = prop.Value is double dv ? Cad.R(dv, 4) : prop.Value?.ToString();
                    if (props.Count > 0) d["dynamic_properties"] = props;
                }
                // The xref flag comes from the referenced definition itself, not from the dynamic
                // parent.
                if (tr.GetObject(bref.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord def && def.IsFromExternalReference)
                    d["xref"] = true;
                break;

            case Dimension dim:
                d["measurement"] = Cad.R(dim.Measurement, 4);
                if (!string.IsNullOrEmpty(dim.DimensionText)) d["text_override"] = dim.DimensionText;
                d["style"] = dim.DimensionStyleName;
                // The inner switch sets kind only for these four dimension classes; other
                // dimensions keep just measurement, override and style.
                switch (dim)
                {
                    case AlignedDimension ad:
                        d["kind"] = "aligned"; d["p1"] = Cad.P(ad.XLine1Point); d["p2"] = Cad.P(ad.XLine2Point);
                        d["dim_line"] = Cad.P(ad.DimLinePoint);
                        break;
                    case RotatedDimension rd:
                        d["kind"] = "linear"; d["p1"] = Cad.P(rd.XLine1Point); d["p2"] = Cad.P(rd.XLine2Point);
                        d["dim_line"] = Cad.P(rd.DimLinePoint); d["rotation"] = Cad.ToDegrees(rd.Rotation);
                        break;
                    case RadialDimension rad:
                        d["kind"] = "radius"; d["center"] = Cad.P(rad.Center);
                        break;
                    case DiametricDimension _:
                        d["kind"] = "diameter";
                        break;
                }
                break;

            case Hatch h:
                d["pattern"] = h.PatternName;
                // Scale and angle are meaningless for solid fill, so they are reported only for
                // other patterns.
                if (!string.Equals(h.PatternName, "SOLID", StringComparison.OrdinalIgnoreCase))
                {
                    d["pattern_scale"] = Cad.R(h.PatternScale, 4);
                    if (Math.Abs(h.PatternAngle) > 1e-9) d["pattern_angle"] = Cad.ToDegrees(h.PatternAngle);
                }
                d["loops"] = h.NumberOfLoops;
                d["associative"] = h.Associative;
                // Area can throw for some hatches, in which case the key is simply left out.
                try { d["area"] = Cad.R(h.Area, 4); } catch { }
                break;

            case RasterImage img:
                if (tr.GetObject(img.ImageDefId, OpenMode.ForRead) is RasterImageDef imageDef) d["file"] = imageDef.SourceFileName;
                break;

            case DBPoint pt:
                d["position"] = Cad.P(pt.Position);
                break;
        }

        // Entities with no locating key from the switch, such as ellipses only with center set
        // aside, tables and images, fall back to bounds when these can be computed.
        if (!d.ContainsKey("start") && !d.ContainsKey("center") && !d.ContainsKey("position") && !d.ContainsKey("points"))
        {
            Extents3d? bb = Cad.Bounds(entity);
            if (bb.HasValue) d["bounds"] = new { min = Cad.P(bb.Value.MinPoint), max = Cad.P(bb.Value.MaxPoint) };
        }
    }

    public static string BlockName(BlockReference block, Transaction tr)
    {
        // Dynamic block references can point at an anonymous definition, so the dynamic parent
        // record is used to report the name the user knows.
        ObjectId id = block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord;
        return ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
    }
}
