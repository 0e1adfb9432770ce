// Stand-in for the game itself, which no registry serves: players and their inventories, items, pieces,
// graves and their containers, texts, messages, the map, the day count, the inventory panel, and the game's own
// start (its prefabs, hosting or joining a world, a death, a remote peer connecting), which the example and the
// tests share. Nothing is drawn: what a player would see is kept for the host's part to read.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// Only the local player's messages reach the screen.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    [SerializeField] private GameObject m_tombstone;
    private readonly Inventory inventory = new();
    private ZNetView view;

    internal GameObject Tombstone
    {
        set => m_tombstone = value;
    }

    private void Awake() => view = GetComponent<ZNetView>();

    public long GetPlayerID() => view.GetZDO().GetLong(ZDOVars.s_playerID);
    public ZDOID GetZDOID() => view.GetZDO().m_uid;
    public Inventory GetInventory() => inventory;
    public bool IsDead() => view.GetZDO().GetBool(ZDOVars.s_dead);

    /// <summary>
    /// Places the piece two metres ahead, turned to face the player, and records the player as its creator.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        var position = transform.position + transform.rotation * Vector3.forward * 2f;
        var placed = Instantiate(piece.gameObject, position, transform.rotation * Quaternion.Euler(0f, 180f, 0f));
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }

    /// <summary>
    /// The items go into a grave where the player fell, and a saved death pin named for the day marks it.
    /// </summary>
    public void OnDeath()
    {
        Game.CreateGrave(transform.position, GetPlayerID(), ZNet.GetUID(), inventory);
        inventory.GetAllItems().Clear();
        Minimap.instance.AddPin(transform.position, Minimap.PinType.Death,
            $"$hud_mapday {EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())}", true);
    }
}

public sealed class Inventory
{
    private const int Slots = 32;
    private readonly List<ItemDrop.ItemData> items = new();

    public List<ItemDrop.ItemData> GetAllItems() => items;

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) items.Remove(item);
    }

    /// <summary>
    /// Room for the whole stack: what the matching stacks still take, plus the free slots.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        var room = (Slots - items.Count) * item.m_shared.m_maxStackSize;
        foreach (var stack in items.FindAll(s => s.m_shared == item.m_shared)) room += item.m_shared.m_maxStackSize - stack.m_stack;
        return room >= item.m_stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var left = item.m_stack;
        var max = item.m_shared.m_maxStackSize;
        foreach (var stack in items.FindAll(s => s.m_shared == item.m_shared))
        {
            var moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= max)
        {
            var added = item.Clone();
            added.m_stack = Math.Min(left, max);
            items.Add(added);
        }
        return true;
    }

    /// <summary>
    /// Picks up an amount of the item that ObjectDB knows under the prefab name.
    /// </summary>
    public bool AddItem(string prefabName, int amount)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>
    /// Format 108: the version, the number of items as a ushort, then each item's prefab name and stack.
    /// </summary>
    public byte[] Save()
    {
        var package = new ZPackage();
        package.Write(108);
        package.Write((ushort)items.Count);
        foreach (var item in items)
        {
            package.Write(item.m_dropPrefab.name);
            package.Write(item.m_stack);
        }
        return package.GetArray();
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public sealed class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public sealed class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => Game.Prefabs.Find(prefab => prefab.name == name && prefab.GetComponent<ItemDrop>());
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name[..clone];
    }
}

public sealed class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
    private ZNetView view;

    private void Awake() => view = GetComponent<ZNetView>();

    /// <summary>
    /// A piece whose container someone has open stays.
    /// </summary>
    public bool CanBeRemoved()
    {
        var container = GetComponent<Container>();
        return !container || !container.IsInUse();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (view.IsOwner()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
}

public sealed class HitData
{
}

public sealed class WearNTear : MonoBehaviour
{
    private ZNetView view;

    private void Awake() => view = GetComponent<ZNetView>();

    /// <summary>
    /// A player's dismantle, handed to the piece's owner as the remove RPC.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (view.IsValid()) RPC_Remove(ZNet.GetUID(), blockDrop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender, bool blockDrop)
    {
        if (view.IsOwner()) Destroy(null, blockDrop);
    }

    /// <summary>
    /// Pieces here carry no build costs, so there is nothing to drop whatever blockDrop says.
    /// </summary>
    private void Destroy(HitData hit, bool blockDrop) => ZNetScene.instance.Destroy(gameObject);
}

public sealed class TombStone : MonoBehaviour
{
    private ZNetView m_nview;
    private Container container;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        container = GetComponent<Container>();
        InvokeRepeating(nameof(PositionCheck), 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize($"{container.m_name}\n[$KEY_Use] $piece_container_open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        InventoryGui.instance.Show(container);
        return true;
    }

    /// <summary>
    /// The owner puts back a grave that fell more than two metres below the point it was made at.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionCheck()
    {
        if (!m_nview.IsOwner()) return;
        var spawnPoint = m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position);
        if (transform.position.y < spawnPoint.y - 2f) transform.position = spawnPoint;
    }
}

public sealed class Container : MonoBehaviour
{
    public string m_name = "$piece_tombstone";
    private ZNetView view;

    private void Awake() => view = GetComponent<ZNetView>();

    /// <summary>
    /// A grave's container belongs to the player whose items it holds.
    /// </summary>
    public bool IsOwner() => Player.m_localPlayer && view.GetZDO().GetLong(ZDOVars.s_owner) == Player.m_localPlayer.GetPlayerID();

    public bool IsInUse() => view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_inUse) != 0;
    internal void SetInUse(bool inUse) => view.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
}

/// <summary>
/// Keeps an object afloat in water; there is no water here, so it only has its enabled switch.
/// </summary>
public sealed class Floating : MonoBehaviour
{
}

public sealed class Localization
{
    public static Localization instance;

    /// <summary>
    /// Texts by language, then by token without its '$'.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new();

    private string language = "English";

    public static void AddText(string language, string token, string text)
    {
        if (!Texts.TryGetValue(language, out var texts)) Texts[language] = texts = new Dictionary<string, string>();
        texts[token] = text;
    }

    /// <summary>
    /// The language that the player picks in the game's settings.
    /// </summary>
    public void SetLanguage(string name) => language = name;

    public string GetSelectedLanguage() => language;

    /// <summary>
    /// Replaces each $token with its text in the selected language, else in English; unknown ones stay.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", match =>
        Find(language, match.Groups[1].Value) ?? Find("English", match.Groups[1].Value) ?? match.Value);

    /// <summary>
    /// Localizes the text, then fills $1, $2 and on with the words.
    /// </summary>
    public string Localize(string text, params string[] words)
    {
        var result = Localize(text);
        for (var i = words.Length; i > 0; --i) result = result.Replace("$" + i, words[i - 1]);
        return result;
    }

    private static string Find(string language, string token) =>
        Texts.TryGetValue(language, out var texts) ? texts.GetValueOrDefault(token) : null;
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>
    /// What the player was shown, oldest first.
    /// </summary>
    public readonly List<string> m_messages = new();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => m_messages.Add(text);
}

public sealed class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Death
    }

    public static Minimap instance;
    private readonly List<PinData> m_pins = new();
#pragma warning disable CS0414 // Read by the plug-in's patch of Update, which the compiler cannot see.
    private bool m_hasGenerated;
#pragma warning restore CS0414

    private void Awake() => instance = this;

    /// <summary>
    /// The map is generated on its first frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => m_hasGenerated = true;

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    /// <summary>
    /// The map as the world save keeps it: the number of saved pins, then each one's name, place and type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        var package = new ZPackage();
        var saved = m_pins.FindAll(pin => pin.m_save);
        package.Write(saved.Count);
        foreach (var pin in saved)
        {
            package.Write(pin.m_name);
            package.Write(pin.m_pos);
            package.Write((int)pin.m_type);
        }
        return package.GetArray();
    }

    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
    }
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;

    private void Awake() => instance = this;

    public int GetDay(double time) => (int)(time / m_dayLengthSec);
}

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_containerName;
    private Container m_currentContainer;
    private Animator m_animator;

    private void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>();
        m_containerName = GetComponent<TMP_Text>();
    }

    private void Update() => UpdateContainer(Player.m_localPlayer);

    public void Show(Container container)
    {
        m_currentContainer = container;
        container.SetInUse(true);
        m_animator.SetBool("visible", true);
        UpdateContainer(Player.m_localPlayer);
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_animator.SetBool("visible", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer) m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
    }
}

/// <summary>
/// The game's own start, shared by the example and the tests.
/// </summary>
public static class Game
{
    private const float FrameSeconds = 0.1f;

    /// <summary>
    /// The game's prefabs, and those that mods register through PieceManager.
    /// </summary>
    internal static readonly List<GameObject> Prefabs = BuildPrefabs();

    public static void Host(string hostName) => Start(true, hostName);

    /// <summary>
    /// Joins a world as a client and returns the server's end of the connection, for the host's part to play.
    /// </summary>
    public static ZRpc Join(string hostName)
    {
        Start(false, hostName);
        var (client, server) = ZRpc.Pair();
        ZNet.instance.OnNewConnection(new ZNetPeer(client, NewUID(), "server") { m_server = true });
        return server;
    }

    public static Player SpawnPlayer(long playerID, Vector3 position)
    {
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, playerID);
        return Player.m_localPlayer = player.GetComponent<Player>();
    }

    /// <summary>
    /// A remote player's machine connects to this server with its character; returns that machine's end.
    /// </summary>
    public static ZRpc Connect(long uid, string hostName, long playerID, Vector3 position, out ZNetPeer peer)
    {
        var character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        character.SetOwner(uid);
        character.Set(ZDOVars.s_playerID, playerID);
        var (server, client) = ZRpc.Pair();
        peer = new ZNetPeer(server, uid, hostName) { m_characterID = character.m_uid };
        ZNet.instance.OnNewConnection(peer);
        return client;
    }

    /// <summary>
    /// A death as the game records it: a grave where the player fell, holding the items, owned by the machine
    /// that simulated it (0 once its area unloaded).
    /// </summary>
    public static ZDO CreateGrave(Vector3 position, long playerID, long owner, Inventory items)
    {
        var grave = ZDOMan.instance.CreateNewZDO(position, "Player_tombstone".GetStableHashCode());
        grave.SetOwner(owner);
        grave.Set(ZDOVars.s_owner, playerID);
        grave.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
        grave.Set(ZDOVars.s_spawnPoint, position);
        grave.Set(ZDOVars.s_items, items.Save());
        return grave;
    }

    /// <summary>
    /// Runs frames of a tenth of a second until the time has passed.
    /// </summary>
    public static void Step(float seconds)
    {
        for (var frames = (int)MathF.Ceiling(seconds / FrameSeconds - 0.001f); frames > 0; --frames) PlayerLoop.Step(FrameSeconds);
    }

    public static void Leave()
    {
        PlayerLoop.UnloadScene();
        ZDOMan.instance = null;
    }

    private static void Start(bool server, string hostName)
    {
        Localization.instance ??= new Localization();
        var uid = NewUID();
        new ZDOMan(uid);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().Setup(server, hostName, uid);
        foreach (var type in new[] { typeof(ZNetScene), typeof(ZoneSystem), typeof(ObjectDB), typeof(EnvMan), typeof(Minimap),
                     typeof(MessageHud), typeof(Animator), typeof(TMP_Text), typeof(InventoryGui) })
            main.AddComponent(type);
    }

    private static long NewUID() => Random.Shared.NextInt64(1L, long.MaxValue);

    private static List<GameObject> BuildPrefabs()
    {
        foreach (var (language, token, text) in new[]
                 {
                     ("English", "KEY_Use", "E"), ("English", "piece_tombstone", "Tombstone"),
                     ("English", "piece_container_open", "Open"), ("English", "item_coins", "Coins"),
                     ("German", "item_coins", "Münzen"), ("English", "item_wood", "Wood")
                 })
            Localization.AddText(language, token, text);
        var tombstone = Prefab("Player_tombstone", typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncTransform),
            typeof(Floating), typeof(Container), typeof(TombStone));
        var player = Prefab("Player", typeof(ZNetView), typeof(ZSyncTransform), typeof(Player));
        player.GetComponent<Player>().Tombstone = tombstone;
        return [player, tombstone, Item("Coins", "$item_coins", 999), Item("Wood", "$item_wood", 50)];
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, true);
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    private static GameObject Item(string name, string displayName, int maxStackSize)
    {
        var prefab = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        var item = prefab.GetComponent<ItemDrop>().m_itemData;
        item.m_shared.m_name = displayName;
        item.m_shared.m_maxStackSize = maxStackSize;
        item.m_dropPrefab = prefab;
        return prefab;
    }
}
