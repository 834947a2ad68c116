/*
 * Builds the English prompt text for image generation. ForView asks for an exported view to be
 * turned into a render at one of three fidelity levels, and ForEdit asks for a targeted change to
 * an existing rendering. Both treat Image 1 as the source picture. When hasReference is true, they
 * treat Image 2 only as a reference for style or content. Both end by asking for one finished
 * image with no text or borders.
 */
using System.Text;

namespace BradaRa.Tools
{
    internal static class RenderPrompt
    {
        /// <summary>
        /// These are the fidelity names the switch in ForView matches exactly, with case counting.
        /// Any other string, even one that differs only in case, gets the strict rules.
        /// </summary>
        public static readonly string[] Fidelities = { "strict", "balanced", "creative" };

        public static string ForView(string scene, string fidelity, string viewKind, bool isPlan, bool hasReference)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Image 1 is a {viewKind} exported from {HostInfo.RenderSource}. " +
                          $"Turn it into {(isPlan ? "a realistic rendered floor plan seen from directly above." : "a photorealistic architectural visualization.")}");
            sb.AppendLine();
            switch (fidelity)
            {
                case "creative":
                    sb.AppendLine("Use Image 1 as the starting point for a conceptual architectural image. " +
                                  "Keep the same camera viewpoint and keep the overall building volume recognizable; " +
                                  "you may freely reinterpret materials, details, landscaping and atmosphere.");
                    break;
                case "balanced":
                    sb.AppendLine("Rules:");
                    sb.AppendLine("- Keep the same camera position, perspective, framing and composition as Image 1.");
                    sb.AppendLine("- Keep the overall architecture: massing, proportions, roof shape and the position of openings. You may refine small details, materials and textures.");
                    sb.AppendLine("- You may add or improve sky, lighting, landscaping, vegetation, ground surfaces, people, vehicles, furniture and decor.");
                    break;
                // The default branch makes strict the fallback for any unrecognized fidelity
                // value, so an unknown value produces the most conservative prompt.
                default: // strict
                    sb.AppendLine("Strict rules:");
                    sb.AppendLine("- Keep exactly the same camera position, lens, perspective, framing and composition as Image 1.");
                    sb.AppendLine("- Keep the building exactly as modeled: same geometry, proportions and heights, same roof shape, and the same number, size and position of walls, openings, windows, doors, columns, railings and stairs. Do not add, remove, move or reshape any building element.");
                    sb.AppendLine("- Keep the materials and colors of the model unless the scene description below says otherwise, rendered with realistic textures, reflections and light.");
                    sb.AppendLine("- Only add or improve what is not architecture: sky, lighting, landscaping and vegetation, ground surfaces, people, vehicles, furniture styling and small decor, without covering or changing the building.");
                    break;
            }
            // The plan and reference lines are added after whichever fidelity block ran, so they
            // read as extra rules under that same block.
            if (isPlan)
                sb.AppendLine("- Keep it an orthographic top-down view at the same scale: no perspective and no tilted camera.");
            if (hasReference)
                sb.AppendLine("- Use Image 2 only as a reference for mood, color palette, lighting and rendering style. Do not copy its architecture, layout or objects.");
            sb.AppendLine("- Output one finished image with no text, labels, captions, watermarks or borders.");
            sb.AppendLine();
            // The scene text is trimmed and placed last, after a blank line, so the user's
            // description follows all the fixed rules. An empty scene leaves only the label.
            sb.Append("Scene description: ").Append(scene.Trim());
            return sb.ToString();
        }

        public static string ForEdit(string instruction, bool hasReference)
        {
            var sb = new StringBuilder();
            // The trimmed instruction goes into the first sentence, and the next line limits
            // changes to what that instruction names.
            sb.AppendLine("Image 1 is an architectural rendering. Edit it as follows: " + instruction.Trim());
            sb.AppendLine();
            sb.AppendLine("Change only what this instruction asks for. Keep everything else identical: camera, framing, architecture, materials, lighting and rendering style.");
            if (hasReference)
                sb.AppendLine("Use Image 2 only as a reference for what the instruction mentions. Do not copy anything else from it.");
            sb.Append("Output one finished image with no text, labels, captions, watermarks or borders.");
            return sb.ToString();
        }
    }
}
