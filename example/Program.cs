// The host's part: hosts a world on the stand-ins, loads the plug-in as the loader does, and plays one
// player through the shrine's jobs, printing each step and each message the player is shown.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.LoadPlugins(Assembly.Load("RavenstoneShrine"));
Game.Host("host");
var player = Game.SpawnPlayer(42L, Vector3.zero);
var shown = 0;

void Say(string step)
{
    Console.WriteLine(step);
    var messages = MessageHud.instance.m_messages;
    for (; shown < messages.Count; ++shown) Console.WriteLine($"    player sees: {messages[shown]}");
}

ZDO Find(string prefab)
{
    var found = new List<ZDO>();
    var index = 0;
    ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
    return found[0];
}

// Leaving an area unloads its instances, so each is looked up again where it is used.
GameObject Instance(string prefab) => ZNetScene.instance.FindInstance(Find(prefab)).gameObject;

Say("The host places the shrine.");
player.TryPlacePiece(ZNetScene.instance.GetPrefab("RavenstoneShrine").GetComponent<Piece>());
Game.Step(1f);
Say($"  shrine at {Instance("RavenstoneShrine").transform.position}");

var farAway = new Vector3(600f, 0f, 400f);
player.transform.position = farAway;
player.GetInventory().AddItem("Wood", 30);
player.GetInventory().AddItem("Coins", 4);
Game.Step(1f);
player.OnDeath();
Say($"The player dies at {farAway} with 30 Wood and 4 Coins; the map marks the death.");
var pin = Minimap.instance.GetPins()[0];
Say($"  pin '{pin.m_name}' at {pin.m_pos}");

player.transform.position = Vector3.zero;
player.GetInventory().AddItem("Coins", 12);
Game.Step(4f);
var shrine = Instance("RavenstoneShrine");
Say("Back at the shrine with 12 Coins. Hover: " + shrine.GetComponentInChildren<Hoverable>(true).GetHoverText().Replace("\n", " | "));

shrine.GetComponentInChildren<Interactable>(true).Interact(player, false, false);
Game.Step(4f);
var grave = Instance("Player_tombstone");
Say($"The player calls the grave; coins left: {player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "Coins")?.m_stack ?? 0}.");
Say($"  grave at {grave.transform.position}, pin shown at {pin.m_pos}");
Say("  grave hover: " + grave.GetComponent<TombStone>().GetHoverText().Replace("\n", " | "));
Say("  shrine hover: " + shrine.GetComponentInChildren<Hoverable>(true).GetHoverText().Replace("\n", " | "));

Game.Step(600f);
var returned = Find("Player_tombstone");
Say($"The return time passes: the grave is back at {returned.GetPosition()}, pin at {pin.m_pos}.");

shrine.GetComponent<WearNTear>().Remove();
Say($"The host dismantles the shrine; still standing: {(bool)shrine}.");
Game.Leave();
