/*
 * Names the folder that holds one stadium's own files: the .glb mesh, the _assentos.json seats and
 * the .ancoras festival anchors. Every stadium has its own sub-folder under the recipe folder
 * estadios/ that Plugin.Load creates.
 */
namespace VallaNia;

/// <summary>As pastas dos estádios: cada malha tem a sua dentro de estadios/.</summary>
internal static class PastasEstadio
{
    /// <summary>A pasta do estádio do slug: &lt;pasta do plugin&gt;/estadios/&lt;slug&gt;.</summary>
    internal static string De(string slug) => Path.Combine(Plugin.Pasta, "estadios", slug);
}
