// Stand-in of the Revit API for building and testing without Revit.
// Image export: no rendering, each view is written as a blank white PNG of the requested size.
using System.IO;

namespace Autodesk.Revit.DB;

public class ImageExportOptions
{
    private IList<ElementId> _views = new List<ElementId>();

    public ExportRange ExportRange { get; set; }

    /// <summary>Folder and file name stem; each view's file is "stem - view name.png".</summary>
    public string FilePath { get; set; } = string.Empty;

    public ZoomFitType ZoomType { get; set; }

    /// <summary>Width of the image in pixels; the stand-in's images are 4:3.</summary>
    public int PixelSize { get; set; } = 512;

    public FitDirectionType FitDirection { get; set; }

    public ImageResolution ImageResolution { get; set; }

    public ImageFileType HLRandWFViewsFileType { get; set; }

    public ImageFileType ShadowViewsFileType { get; set; }

    public void SetViewsAndSheets(IList<ElementId> viewsToExport) => _views = viewsToExport.ToList();

    internal IList<ElementId> Views => _views;
}

internal static class ImageExport
{
    public static void Run(Document document, ImageExportOptions options)
    {
        if (options.PixelSize < 1) throw new Exceptions.ArgumentException("The pixel size must be positive.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(options.FilePath));
        if (folder is null || !Directory.Exists(folder))
            throw new Exceptions.ArgumentException($"The folder of '{options.FilePath}' does not exist.");
        var views = options.Views.Select(id => document.GetElement(id) as View
            ?? throw new Exceptions.ArgumentException($"{id} is not a view of the document.")).ToList();
        var width = options.PixelSize;
        var height = Math.Max(1, width * 3 / 4);
        foreach (var view in views)
        {
            var name = string.Concat(view.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            File.WriteAllBytes($"{Path.GetFullPath(options.FilePath)} - {name}.png", StandIns.BlankPng.Of(width, height));
        }
    }
}
