// Stand-in for the PieceManager library, which no registry serves: texts for the game's Localization, and a
// build piece loaded from the calling plug-in's embedded asset bundle and registered with the game's prefabs.
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PieceManager;

public sealed class LocalizeKey(string key)
{
    private readonly string token = key.TrimStart('$');

    public LocalizeKey Portuguese_Brazilian(string text) => Add("Portuguese_Brazilian", text);
    public LocalizeKey English(string text) => Add("English", text);
    public LocalizeKey German(string text) => Add("German", text);
    public LocalizeKey Italian(string text) => Add("Italian", text);
    public LocalizeKey Russian(string text) => Add("Russian", text);
    public LocalizeKey Spanish(string text) => Add("Spanish", text);
    public LocalizeKey French(string text) => Add("French", text);

    private LocalizeKey Add(string language, string text)
    {
        Localization.AddText(language, token, text);
        return this;
    }
}

public sealed class BuildPiece
{
    public readonly GameObject Prefab;

    /// <summary>
    /// Not inlined, so that the calling assembly is the plug-in whose bundle is meant.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BuildPiece(string assetBundleFileName, string prefabName)
    {
        var assembly = Assembly.GetCallingAssembly();
        var resource = assembly.GetManifestResourceNames().Single(name => name.EndsWith("." + assetBundleFileName));
        using var stream = assembly.GetManifestResourceStream(resource);
        Prefab = AssetBundle.LoadFromStream(stream).LoadAsset<GameObject>(prefabName);
        Game.Prefabs.Add(Prefab);
    }
}
