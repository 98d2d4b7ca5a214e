/*
 * Classifies files by extension (leading dot, case ignored) as model, texture or other, and says
 * which images may serve as covers.
 */
namespace FBXManage.Core;

/// <summary>按扩展名（带点，不分大小写）区分模型、贴图与可作封面的图片。</summary>
public static class FileTypes
{
    public static readonly string[] CoverExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

    private static readonly HashSet<string> Models = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fbx", ".obj", ".gltf", ".glb", ".blend", ".dae", ".3ds", ".max", ".ma", ".mb", ".stl",
        ".ply", ".abc", ".usd", ".usda", ".usdc", ".usdz", ".c4d", ".lwo", ".x3d", ".3mf",
    };

    /// <summary>
    /// Seeded with every cover extension, so any cover image also classifies as a texture.
    /// </summary>
    private static readonly HashSet<string> Textures = new(CoverExtensions, StringComparer.OrdinalIgnoreCase)
    {
        ".tga", ".tif", ".tiff", ".psd", ".exr", ".hdr", ".dds", ".ktx", ".ktx2",
    };

    public static bool CanBeCover(string ext) => CoverExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Models are checked first; e.g. ".PNG" is not a model but matches Textures, giving "texture",
    /// while "png" without a dot gives "other".
    /// </summary>
    public static string KindOf(string ext) => Models.Contains(ext) ? "model" : Textures.Contains(ext) ? "texture" : "other";
}
