// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// View capture: draws the visible entities of the current space as a wireframe, through the current
// view (centre, size, direction, twist), on a dark background in their display colours.
using System.Drawing;
using System.Drawing.Drawing2D;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices;

public sealed partial class Document
{
    /// <summary>An image of the current view, width × height pixels.</summary>
    public Bitmap CapturePreviewImage(uint width, uint height)
    {
        var bitmap = new Bitmap((int)Math.Max(1, width), (int)Math.Max(1, height));
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(System.Drawing.Color.FromArgb(33, 40, 48));

        using var view = Editor.GetCurrentView();
        var toWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
            * Matrix3d.Displacement(view.Target - Point3d.Origin)
            * Matrix3d.PlaneToWorld(view.ViewDirection);
        var toView = toWorld.Inverse();
        var scale = Math.Min(width / Math.Max(view.Width, 1e-9), height / Math.Max(view.Height, 1e-9));
        PointF Pixel(Point3d p)
        {
            var v = p.TransformBy(toView);
            return new PointF((float)(width / 2.0 + (v.X - view.CenterPoint.X) * scale), (float)(height / 2.0 - (v.Y - view.CenterPoint.Y) * scale));
        }

        if (Database.CurrentSpaceId.Resolve() is not BlockTableRecord space)
        {
            return bitmap;
        }

        foreach (var entity in space.Entities())
        {
            var layer = entity.LayerId.Resolve() as LayerTableRecord;
            if (!entity.Visible || layer is { IsOff: true } || layer is { IsFrozen: true })
            {
                continue;
            }

            using var pen = new Pen(Display(entity.Color.IsByLayer && layer is not null ? layer.Color : entity.Color), 1);
            foreach (var line in entity.Outline())
            {
                if (line.Length >= 2)
                {
                    graphics.DrawLines(pen, line.Select(Pixel).ToArray());
                }
            }
        }

        return bitmap;
    }

    private static System.Drawing.Color Display(Colors.Color color)
    {
        if (color.IsByColor)
        {
            return System.Drawing.Color.FromArgb(color.Red, color.Green, color.Blue);
        }

        var (r, g, b) = Colors.Color.IndexRgb(color.IsByAci ? color.ColorIndex : (short)7);
        return System.Drawing.Color.FromArgb(r, g, b);
    }
}
