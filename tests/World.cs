using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RavenstoneShrine.Tests;

/// <summary>
/// The host's part for the tests: the plug-in loaded once, as the loader does, with a cfg file of its own; and
/// a new hosted world for each test, its local player at the origin in front of a placed shrine.
/// </summary>
internal static class World
{
    internal const long PlayerID = 42L;

    /// <summary>
    /// The key under which the plug-in stores a called grave's return deadline in ticks.
    /// </summary>
    internal static readonly int ReturnDeadline = "quaririx.RavenstoneShrine.returnDeadline".GetStableHashCode();

    static World()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "quaririx.RavenstoneShrine.cfg"),
            "[General]\n# Setting type: String\nOffering item = Coins\nOffering amount = 3\nReturn seconds = 60\n");
        Chainloader.LoadPlugins(typeof(RavenstoneShrinePlugin).Assembly);
    }

    internal static Player Player => Player.m_localPlayer;
    internal static GameObject Shrine => Instance("RavenstoneShrine");
    internal static ZDO ShrineZDO => Find("RavenstoneShrine");
    internal static Vector3 ReturnPoint => Shrine.transform.Find("returnpoint").position;
    internal static bool AtReturnPoint(ZDO grave) => ShrineRecovery.IsAtReturnPoint(grave, ReturnPoint);
    internal static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();
    internal static int Coins => Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Coins").Sum(i => i.m_stack);

    internal static Player Host(bool placeShrine = true)
    {
        Game.Leave();
        Game.Host("host");
        var player = Game.SpawnPlayer(PlayerID, Vector3.zero);
        if (placeShrine) player.TryPlacePiece(ZNetScene.instance.GetPrefab(RavenstoneShrinePlugin.ShrineHash).GetComponent<Piece>());
        Game.Step(1f);
        return player;
    }

    /// <summary>
    /// Joins a world as a client; the test plays the server through the returned end.
    /// </summary>
    internal static ZRpc Join()
    {
        Game.Leave();
        return Game.Join("client");
    }

    /// <summary>
    /// A grave of the player's far away, holding wood, made a second after the one before.
    /// </summary>
    internal static ZDO Grave(long playerID = PlayerID, long owner = 0L, float x = 500f)
    {
        Game.Step(1f);
        var items = new Inventory();
        items.AddItem("Wood", 5);
        return Game.CreateGrave(new Vector3(x, 0f, 300f), playerID, owner, items);
    }

    /// <summary>
    /// The player dies far away holding wood and comes back to the shrine; returns the death pin.
    /// </summary>
    internal static Minimap.PinData DieFarAway(Vector3 death)
    {
        Player.transform.position = death;
        Player.GetInventory().AddItem("Wood", 5);
        Game.Step(1f);
        Player.OnDeath();
        Player.transform.position = Vector3.zero;
        Game.Step(1f);
        return Minimap.instance.GetPins().Single();
    }

    internal static void Interact() => Shrine.GetComponentInChildren<Interactable>(true).Interact(Player, false, false);

    /// <summary>
    /// Interacts with the shrine holding the offering, and lets the summon effect end and the shrine see it.
    /// </summary>
    internal static void Call(int coins = 3)
    {
        if (coins > 0) Player.GetInventory().AddItem("Coins", coins);
        Interact();
        Game.Step(1.5f);
    }

    internal static ZDO Find(string prefab)
    {
        var found = new List<ZDO>();
        var index = 0;
        ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
        return found.FirstOrDefault();
    }

    internal static GameObject Instance(string prefab)
    {
        var zdo = Find(prefab);
        var view = zdo == null ? null : ZNetScene.instance.FindInstance(zdo);
        return view ? view.gameObject : null;
    }
}
