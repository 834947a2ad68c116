/*
 * Holds a tool's serializable result data together with its images, so the host can send the JSON
 * and the images separately.
 */
using System.Text.Json;
using BradaRa.Agent;
using BradaRa.Infrastructure;
namespace BradaRa.Tools;
public sealed class ImageToolResult
{
    public ImageToolResult(object data, IReadOnlyList<ToolImage> images)
    {
        Data = data;
        Images = images;
    }
    public object Data { get; }
    public IReadOnlyList<ToolImage> Images { get; }
}
