/*
 * Loads the shrine plug-in: Awake publishes the plug-in and its log through static fields, reads
 * the offering and return settings, builds the shrine piece's prefab and passes it on for setup.
 * It applies the assembly's Harmony patches last, so they take effect only after the settings and
 * prefab exist.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PieceManager;

namespace RavenstoneShrine;

[BepInPlugin(ModGuid, "Ravenstone Shrine", "1.0.0")]
public sealed class RavenstoneShrinePlugin : BaseUnityPlugin
{
    private const string ModGuid = "quaririx.RavenstoneShrine";
    private const string PrefabName = "RavenstoneShrine";
    /// <summary>
    /// The same number a placed shrine's ZDO carries as its prefab, since instances get the stable
    /// hash of their prefab name.
    /// </summary>
    internal static readonly int ShrineHash = PrefabName.GetStableHashCode();

    /// <summary>
    /// Set on the shrine's ZDO once the server has confirmed its placement; unmarked shrines call nothing.
    /// </summary>
    internal static readonly int Placed = "quaririx.RavenstoneShrine.placed".GetStableHashCode();

    /// <summary>
    /// Assigned in Awake; these stay null until then.
    /// </summary>
    internal static RavenstoneShrinePlugin Instance = null!;
    internal static ManualLogSource RavenstoneShrine = null!;
    internal ConfigEntry<string> FeePrefab = null!;
    internal ConfigEntry<int> FeeAmount = null!;
    internal ConfigEntry<int> ReturnSeconds = null!;

    /// <summary>
    /// The local player hosts the world or is on the server's admin list.
    /// </summary>
    internal static bool IsLocalAdmin => ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost();

    private void Awake()
    {
        Instance = this;
        RavenstoneShrine = Logger;
        // Each value comes from the GUID-named cfg file's [General] section when present, else
        // from the default given here.
        FeePrefab = Config.Bind("General", "Offering item", "Coins", "Prefab name of the item paid as the offering.");
        FeeAmount = Config.Bind("General", "Offering amount", 10, "How many offering items one call costs; 0 makes it free.");
        ReturnSeconds = Config.Bind("General", "Return seconds", 600,
            "How long a called gravestone stays at the shrine before it goes back; 0 keeps it there.");
        ShrinePresentation.ConfigurePrefab(new BuildPiece("ravenstoneshrine", PrefabName).Prefab);
        new Harmony(ModGuid).PatchAll();
    }
}
