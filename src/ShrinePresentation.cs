/*
 * Attaches shrine behavior to the placed prefab and routes game events to ShrineRecovery.
 * ConfigurePrefab adds the interaction handler, hides the effects and adds visual helpers.
 * ShrineVisuals then polls for a gravestone at the shrine's return point to switch effects and
 * supply a countdown. Harmony patches send connections, world exit, placement, dismantling,
 * per-frame updates and gravestone interaction to ShrineRecovery, and limit shrine placement to
 * admins. ShrineMapPins shows matching death pins at server-reported destinations but restores
 * their origins while the map is saved. ShrineGraveAnchor holds a gravestone at the altar pose
 * ShrineRecovery reports and restores its physics when that pose goes away.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RavenstoneShrine;

internal static class ShrinePresentation
{
    /// <summary>
    /// Child transform whose sphere collider serves as the use trigger.
    /// </summary>
    private const string InteractionPoint = "interactionpoint";

    /// <summary>
    /// Register runs first so the shrine tokens exist before any text is shown. The interaction
    /// handler goes on the interaction child when it has a SphereCollider, and on the prefab root
    /// otherwise.
    /// </summary>
    internal static void ConfigurePrefab(GameObject prefab)
    {
        ShrineMessages.Register();
        var interaction = prefab.transform.Find(InteractionPoint);
        var collider = interaction ? interaction.GetComponent<SphereCollider>() : null;
        if (collider)
        {
            collider.isTrigger = true;
            var layer = LayerMask.NameToLayer("piece_nonsolid");
            // NameToLayer returns -1 for an unknown layer name. In that case the child keeps its
            // current layer.
            if (layer >= 0) interaction.gameObject.layer = layer;
            interaction.gameObject.AddComponent<ShrineInteraction>();
        }
        else
        {
            // Warns only when the child exists but lacks the collider. Either way, interaction
            // falls back to the prefab root.
            if (interaction) RavenstoneShrinePlugin.RavenstoneShrine.LogWarning($"{InteractionPoint} needs a SphereCollider.");
            prefab.AddComponent<ShrineInteraction>();
        }
        // Every instance starts with these effects off. ShrineVisuals later turns on AreaFire or
        // FireShield according to grave state, and FireEnchant on a summon.
        HideEffect(prefab, "AreaFire");
        HideEffect(prefab, "FireEnchant");
        HideEffect(prefab, "FireShield");
        // Batch-mode processes get no rotations and no ShrineVisuals, so PlaySummonEffect does
        // nothing there and hover text shows no countdown.
        if (Application.isBatchMode) return;
        var spinningDome = prefab.transform.Find("AreaFire/AreaDamage");
        // Tries the nested path first, then a top-level child.
        if (!spinningDome) spinningDome = prefab.transform.Find("AreaDamage");
        if (spinningDome) spinningDome.gameObject.AddComponent<ShrineAreaFireRotation>();
        var counterSpinningDome = prefab.transform.Find("FireShield/AreaDamageShield");
        if (counterSpinningDome) counterSpinningDome.gameObject.AddComponent<ShrineAreaFireRotation>();
        prefab.AddComponent<ShrineVisuals>();
    }

    private static void HideEffect(GameObject prefab, string name)
    {
        var effect = prefab.transform.Find(name);
        if (effect) effect.gameObject.SetActive(false);
    }

    /// <summary>
    /// Includes inactive children, so a shrine is still recognized when its interaction child is
    /// disabled.
    /// </summary>
    internal static bool IsShrine(GameObject root) =>
        root.GetComponentInChildren<ShrineInteraction>(true);

    internal static void PlaySummonEffect(ZDOID shrine)
    {
        // Does nothing when the shrine is not loaded on this client or no visuals are attached.
        if (Application.isBatchMode || !ZNetScene.instance) return;
        var instance = ZNetScene.instance.FindInstance(shrine);
        var visuals = instance ? instance.GetComponent<ShrineVisuals>() : null;
        if (visuals) visuals.PlaySummonEffect();
    }
}

internal sealed class ShrineAreaFireRotation : MonoBehaviour
{
    /// <summary>
    /// Turns 7.5 degrees per second about local Y, one full turn every 48 seconds.
    /// </summary>
    private void Update() => transform.Rotate(0f, 7.5f * Time.deltaTime, 0f, Space.Self);
}

internal sealed class ShrineVisuals : MonoBehaviour
{
    /// <summary>
    /// Scratch list handed to FindGraveAtReturnPoint on every refresh and kept between calls.
    /// </summary>
    private readonly List<ZDO> candidates = new();
    private Transform returnPoint;
    private Transform areaFire;
    private Transform fireEnchant;
    private Transform fireShield;
    private ZNetView view;
    /// <summary>
    /// Uid of the gravestone found at the last refresh, or None. GetCountdown reads it.
    /// </summary>
    private ZDOID lastGrave = ZDOID.None;

    private void Start()
    {
        returnPoint = transform.Find("returnpoint");
        areaFire = transform.Find("AreaFire");
        fireEnchant = transform.Find("FireEnchant");
        fireShield = transform.Find("FireShield");
        view = GetComponent<ZNetView>();
        // Without a return point or a valid view no polling starts. lastGrave then stays None,
        // which keeps GetCountdown from touching the missing returnPoint.
        if (!returnPoint || !view || !view.IsValid()) return;
        Refresh();
        // Refreshes once now, then every 0.5 seconds after a 0.25-second delay.
        InvokeRepeating(nameof(Refresh), 0.25f, 0.5f);
    }

    private void Refresh()
    {
        // Skips until the shrine ZDO is marked placed. Until then, effects and lastGrave keep
        // their previous state.
        if (!view.IsValid() || !ZNetScene.instance || !ZoneSystem.instance ||
            ZDOMan.instance is null || !view.GetZDO().GetBool(RavenstoneShrinePlugin.Placed, false)) return;
        var pending = ShrineRecovery.FindGraveAtReturnPoint(returnPoint.position, candidates);
        var active = pending is not null;
        // A waiting gravestone shows AreaFire; no gravestone shows FireShield instead.
        SetActive(areaFire, active);
        SetActive(fireShield, !active);
        lastGrave = active ? pending!.m_uid : ZDOID.None;
    }

    internal void PlaySummonEffect()
    {
        if (!fireEnchant) fireEnchant = transform.Find("FireEnchant");
        SetActive(fireEnchant, false);
        SetActive(fireEnchant, true);
    }

    internal string? GetCountdown()
    {
        // Returns null when no gravestone was recorded or it has left the return point, so the
        // hover text falls back to the use prompt.
        if (lastGrave.IsNone() || ZDOMan.instance is null) return null;
        var zdo = ZDOMan.instance.GetZDO(lastGrave);
        return zdo is not null && ShrineRecovery.IsAtReturnPoint(zdo, returnPoint.position) ?
            ShrineRecovery.Countdown(zdo) : null;
    }

    private static void SetActive(Transform effect, bool active)
    {
        // Ignores a missing effect and changes the object only when its state differs.
        if (effect && effect.gameObject.activeSelf != active) effect.gameObject.SetActive(active);
    }
}

internal sealed class ShrineInteraction : MonoBehaviour, Hoverable, Interactable
{
    private Piece shrine;
    private ShrineVisuals visuals;
    private ZNetView view;

    private void Awake()
    {
        // Parent lookups include this object, so these work whether the handler sits on the
        // interaction child or the root.
        shrine = GetComponentInParent<Piece>();
        visuals = GetComponentInParent<ShrineVisuals>();
        view = GetComponentInParent<ZNetView>();
    }

    public string GetHoverName() => shrine.m_name;

    public string GetHoverText()
    {
        var countdown = visuals ? visuals.GetCountdown() : null;
        // While a gravestone waits at the shrine, the countdown replaces the use prompt.
        return Localization.instance.Localize(
            $"{GetHoverName()}\n{countdown ?? "[<color=yellow><b>$KEY_Use</b></color>] $ravenstone_call_grave"}");
    }

    public float GetHoverOffset() => 0f;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a plain use by the local player counts. Hold and alt presses return false.
        if (hold || alt || user != Player.m_localPlayer || !view || !view.IsValid()) return false;
        ShrineRecovery.Request(view.GetZDO().m_uid);
        return true;
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
internal static class ShrineConnectionPatch
{
    /// <summary>
    /// Runs after each new peer connection so ShrineRecovery can set up that peer.
    /// </summary>
    private static void Postfix(ZNet __instance, ZNetPeer peer) => ShrineRecovery.Connect(__instance, peer);
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
internal static class ShrineWorldExitPatch
{
    /// <summary>
    /// Clears recovery state as the scene is destroyed on leaving a world.
    /// </summary>
    private static void Prefix() => ShrineRecovery.Clear();
}

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class ShrinePlacementPermissionPatch
{
    /// <summary>
    /// Non-admins cannot place a shrine. Skipping the original with a false result makes placement
    /// fail.
    /// </summary>
    private static bool Prefix(Piece piece, ref bool __result)
    {
        if (!piece || !ShrinePresentation.IsShrine(piece.gameObject) || RavenstoneShrinePlugin.IsLocalAdmin)
            return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class ShrinePlacementPatch
{
    private static void Postfix(Piece __instance, long uid)
    {
        // Registers only when the local player is both the uid passed in and the piece's creator,
        // and only from the owning client.
        if (!ShrinePresentation.IsShrine(__instance.gameObject) || !Player.m_localPlayer ||
            Player.m_localPlayer.GetPlayerID() != uid || __instance.GetCreator() != uid) return;
        var view = __instance.GetComponent<ZNetView>();
        if (view.IsOwner()) ShrineRecovery.RegisterPlacement(view.GetZDO().m_uid);
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
internal static class ShrineDismantlePatch
{
    /// <summary>
    /// Replaces removal of shrines entirely. ShrineRecovery decides whether dismantling happens and
    /// receives blockDrop.
    /// </summary>
    private static bool Prefix(WearNTear __instance, bool blockDrop)
    {
        if (!ShrinePresentation.IsShrine(__instance.gameObject)) return true;
        ShrineRecovery.RequestDismantle(__instance, blockDrop);
        return false;
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Remove))]
internal static class ShrineVanillaRemoveRpcPatch
{
    /// <summary>
    /// Blocks the game's own remove RPC for shrines, so shrine removal only goes through
    /// RequestDismantle.
    /// </summary>
    private static bool Prefix(WearNTear __instance) =>
        !ShrinePresentation.IsShrine(__instance.gameObject);
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Update))]
internal static class ShrineReturnTimerPatch
{
    /// <summary>
    /// Runs after every scene update, so return checks happen every frame.
    /// </summary>
    private static void Postfix() => ShrineRecovery.CheckReturns();
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
internal static class ShrineExpiredGravestonePatch
{
    private static bool Prefix(TombStone __instance, Humanoid character, bool hold, ref bool __result)
    {
        // For an expired gravestone, shows the returning message and refuses the interaction. The
        // English text doubles as the translation key.
        if (hold || character != Player.m_localPlayer) return true;
        var view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !ShrineRecovery.IsExpired(view.GetZDO())) return true;
        character.Message(MessageHud.MessageType.Center,
            ShrineMessages.Translate("The offering expired. Your gravestone is returning."));
        __result = false;
        return false;
    }
}

internal static class ShrineMapPins
{
    /// <summary>
    /// Reflection accessor for the minimap's private pin list.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    private static readonly List<PinMove> Moves = new();
    /// <summary>
    /// One record holds two Vector3 values of 12 bytes each plus an 8-byte long, which is 32 bytes.
    /// </summary>
    private const int RecordBytes = 32;
    private static float nextRefresh;

    internal static void Clear()
    {
        ShowOrigins();
        Moves.Clear();
        nextRefresh = 0f;
    }

    internal static void Refresh()
    {
        // Requests pin data at most once every 3 seconds of real time.
        if (Time.realtimeSinceStartup < nextRefresh) return;
        nextRefresh = Time.realtimeSinceStartup + 3f;
        ShrineRecovery.RequestMapPins();
    }

    internal static void Apply(ZPackage snapshot)
    {
        if (!Minimap.instance || !EnvMan.instance) return;
        snapshot.SetPos(0);
        // A size that is not a multiple of 32 rejects the whole snapshot, and the previous moves
        // stay applied.
        if (snapshot.Size() % RecordBytes != 0) return;
        // Pins are restored to their origins first, so matching compares against their real saved
        // positions.
        ShowOrigins();
        Moves.Clear();
        var existingPins = Pins(Minimap.instance);
        var reserved = new HashSet<Minimap.PinData>();
        var count = snapshot.Size() / RecordBytes;
        for (var i = 0; i < count; ++i)
        {
            var origin = snapshot.ReadVector3();
            var destination = snapshot.ReadVector3();
            var expectedTime = snapshot.ReadLong();
            // The time is in 10,000,000 ticks per second. For example, 12,000,000,000 becomes 1200
            // seconds for GetDay, giving a label shaped like a death pin name.
            var expectedDay = expectedTime > 0L ?
                $"$hud_mapday {EnvMan.instance.GetDay(expectedTime / 10_000_000.0)}" : null;
            Minimap.PinData? best = null;
            // Squared 4 m radius, measured only on x and z.
            var bestDistance = 4f * 4f;
            var matches = 0;
            foreach (var existing in existingPins)
            {
                // Only saved, unowned death pins not already claimed qualify. When the day is
                // known, the pin name must match it.
                if (existing.m_type != Minimap.PinType.Death || !existing.m_save ||
                    existing.m_ownerID != 0L || reserved.Contains(existing) ||
                    (expectedDay != null && existing.m_name != expectedDay)) continue;
                var delta = existing.m_pos - origin;
                var distance = delta.x * delta.x + delta.z * delta.z;
                if (distance > 16f) continue;
                ++matches;
                if (best is null || distance < bestDistance)
                {
                    best = existing;
                    bestDistance = distance;
                }
            }
            // Without a day label, exactly one candidate must lie within range. With a label, the
            // nearest candidate wins.
            if (best is null || (expectedDay is null && matches != 1)) continue;
            reserved.Add(best);
            // Stores the pin's own position as the origin, not the snapshot's origin, so restoring
            // returns it exactly.
            Moves.Add(new PinMove { Pin = best, Origin = best.m_pos, Destination = destination });
        }
        ShowDestinations();
    }

    internal static void ShowOrigins()
    {
        foreach (var move in Moves) move.Pin.m_pos = move.Origin;
    }

    internal static void ShowDestinations()
    {
        foreach (var move in Moves) move.Pin.m_pos = move.Destination;
    }

    private sealed class PinMove
    {
        internal Minimap.PinData Pin = null!;
        internal Vector3 Origin;
        internal Vector3 Destination;
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
internal static class ShrineMapUpdatePatch
{
    private static void Postfix(bool ___m_hasGenerated)
    {
        if (___m_hasGenerated && Player.m_localPlayer) ShrineMapPins.Refresh();
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.GetMapData))]
internal static class ShrineMapSavePatch
{
    /// <summary>
    /// Map saves write the origin positions.
    /// </summary>
    private static void Prefix() => ShrineMapPins.ShowOrigins();
    /// <summary>
    /// The finalizer runs even if GetMapData throws, putting the pins back at their destinations.
    /// </summary>
    private static void Finalizer() => ShrineMapPins.ShowDestinations();
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
internal static class ShrineGravestoneCountdownPatch
{
    private static void Postfix(TombStone __instance, ref string __result)
    {
        // An empty hover means nothing is shown, so no countdown is added.
        if (string.IsNullOrEmpty(__result)) return;
        var view = __instance.GetComponent<ZNetView>();
        var countdown = view && view.IsValid() ? ShrineRecovery.Countdown(view.GetZDO()) : null;
        if (countdown != null) __result = $"{__result}\n{countdown}";
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
internal static class ShrineContainerCountdownPatch
{
    private static void Postfix(InventoryGui __instance, Container ___m_currentContainer,
        Animator ___m_animator)
    {
        // Appends the countdown only for a visible container that this client owns.
        if (!___m_currentContainer || !___m_currentContainer.IsOwner() ||
            !___m_animator.GetBool("visible") || !__instance.m_containerName) return;
        var view = ___m_currentContainer.GetComponent<ZNetView>();
        var countdown = view && view.IsValid() ? ShrineRecovery.Countdown(view.GetZDO()) : null;
        if (countdown != null) __instance.m_containerName.text = $"{__instance.m_containerName.text} ({countdown})";
    }
}

/// <summary>
/// While ShrineRecovery reports an altar pose, pins the gravestone there with physics and sync
/// disabled. The saved prior states are restored when the pose disappears.
/// </summary>
internal sealed class ShrineGraveAnchor : MonoBehaviour
{
    private ZNetView view;
    private ZSyncTransform sync;
    private Floating floating;
    private Rigidbody body;
    private bool anchored;
    private bool previousSync;
    private bool previousFloating;
    private bool previousKinematic;
    private bool previousGravity;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        sync = GetComponent<ZSyncTransform>();
        floating = GetComponent<Floating>();
        body = GetComponent<Rigidbody>();
    }

    private void LateUpdate() => Refresh();

    internal void Refresh()
    {
        if (!view || !view.IsValid()) return;
        var zdo = view.GetZDO();
        // With no pose, an anchored gravestone returns to its ZDO pose and gets its saved
        // component states back.
        if (!ShrineRecovery.TryGetAltarPose(zdo, out var point, out var rotation))
        {
            if (!anchored) return;
            Place(transform, body, zdo.GetPosition(), zdo.GetRotation());
            if (body)
            {
                body.isKinematic = previousKinematic;
                body.useGravity = previousGravity;
            }
            if (sync) sync.enabled = previousSync;
            if (floating) floating.enabled = previousFloating;
            anchored = false;
            return;
        }
        if (!anchored)
        {
            // Prior states are captured only on the transition into anchoring, so restoring
            // returns the values from before the anchor.
            previousSync = sync && sync.enabled;
            previousFloating = floating && floating.enabled;
            if (sync) sync.enabled = false;
            if (floating) floating.enabled = false;
            if (body)
            {
                previousKinematic = body.isKinematic;
                previousGravity = body.useGravity;
                // Velocities are cleared while the body is still dynamic, before it becomes
                // kinematic.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.useGravity = false;
                body.isKinematic = true;
            }
            anchored = true;
            Place(transform, body, point, rotation);
        }
        else if ((transform.position - point).sqrMagnitude > 0.0001f ||
                 body && (body.position - point).sqrMagnitude > 0.0001f ||
                 Quaternion.Angle(transform.rotation, rotation) > 0.1f)
        {
            Place(transform, body, point, rotation);
        }
        // The owner writes the altar pose into the ZDO when they differ by more than 5 cm (0.0025
        // is 0.05 squared), and sends it at once.
        if (zdo.IsOwner() && (zdo.GetPosition() - point).sqrMagnitude > 0.0025f)
        {
            zdo.SetPosition(point);
            zdo.SetRotation(rotation);
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }
    }

    internal static void Place(Transform root, Rigidbody? body, Vector3 point, Quaternion rotation)
    {
        root.SetPositionAndRotation(point, rotation);
        if (!body) return;
        body.position = point;
        body.rotation = rotation;
        if (!body.isKinematic)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        // Pushes the transform changes to the physics engine immediately.
        Physics.SyncTransforms();
    }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Awake))]
internal static class ShrineGraveAnchorSetupPatch
{
    private static void Postfix(TombStone __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        // Every valid gravestone gets an anchor. It stays idle until an altar pose exists.
        if (view && view.IsValid()) __instance.gameObject.AddComponent<ShrineGraveAnchor>();
    }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.PositionCheck))]
internal static class ShrineGravePositionPatch
{
    private static bool Prefix(ZNetView ___m_nview)
    {
        // Skips the game's position check while the gravestone is held at an altar pose.
        return !___m_nview || !___m_nview.IsValid() ||
               !ShrineRecovery.TryGetAltarPose(___m_nview.GetZDO(), out _, out _);
    }
}
