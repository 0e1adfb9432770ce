/*
 * Covers how the shrine piece is set up, placed and dismantled, and who may do each. The host
 * tests use World.Host, which places a shrine unless told not to. Remote peers join through
 * Game.Connect and send the plug-in's RPCs by name, while the client test uses World.Join and
 * watches the RPC that reaches the server. Results are read from the shrine's ZDO, its Placed flag
 * and the last message shown.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace RavenstoneShrine.Tests;

public class StartAndPlacementTests
{
    [Fact]
    public void LoadedPluginGivesAConfiguredShrineThatTheHostPlaces()
    {
        World.Host();
        var plugin = RavenstoneShrinePlugin.Instance;
        // Default config: a fee of three Coins and a 60 s return time.
        Assert.Equal(("Coins", 3, 60), (plugin.FeePrefab.Value, plugin.FeeAmount.Value, plugin.ReturnSeconds.Value));
        var prefab = ZNetScene.instance.GetPrefab(RavenstoneShrinePlugin.ShrineHash);
        // The interaction point is a trigger collider, and the FireShield child starts hidden.
        Assert.True(prefab.transform.Find("interactionpoint").GetComponent<SphereCollider>().isTrigger);
        Assert.False(prefab.transform.Find("FireShield").gameObject.activeSelf);
        Assert.True(World.ShrineZDO.GetBool(RavenstoneShrinePlugin.Placed));
        Assert.Equal("Ravenstone Shrine\n[<color=yellow><b>E</b></color>] Call your gravestone",
            World.Shrine.GetComponentInChildren<Hoverable>(true).GetHoverText());
    }

    [Fact]
    public void ServerConfirmsOnlyAnAdminsPlacementNearItsCreator()
    {
        World.Host(placeShrine: false);
        // Peer 7 is named remote, its character is 70, and it stands 3 units along x.
        var remote = Game.Connect(7L, "remote", 70L, new Vector3(3f, 0f, 0f), out _);
        ZDO Placement(Vector3 at)
        {
            var shrine = ZDOMan.instance.CreateNewZDO(at, RavenstoneShrinePlugin.ShrineHash);
            // The shrine names peer 7 as owner and character 70 as creator. The server then
            // decides from these whether to set Placed.
            shrine.SetOwner(7L);
            shrine.Set(ZDOVars.s_creator, 70L);
            remote.Invoke("Ravenstone_Placed", shrine.m_uid);
            return shrine;
        }
        // Refused, because remote is not an admin yet.
        var byNonAdmin = Placement(new Vector3(5f, 0f, 0f));
        ZNet.instance.m_adminList.Add("remote");
        // Refused, because this spot is 37 units from the creator at x 3.
        var tooFar = Placement(new Vector3(40f, 0f, 0f));
        Game.Step(6f);
        // The server gives up after 5 s, so a creator who comes near later no longer counts.
        ZDOMan.instance.GetZDO(ZNet.instance.GetPeer(7L).m_characterID).SetPosition(new Vector3(38f, 0f, 0f));
        Game.Step(1f);
        // The creator now stands 3 units away, so this placement is confirmed.
        var confirmed = Placement(new Vector3(35f, 0f, 0f));
        Assert.Equal([false, false, true], new[] { byNonAdmin, tooFar, confirmed }.Select(s => s.GetBool(RavenstoneShrinePlugin.Placed)));
    }

    [Fact]
    public void AdminDismantlesAnEmptyShrine()
    {
        World.Host();
        World.Shrine.GetComponent<WearNTear>().Remove(false);
        Assert.Null(World.ShrineZDO);
    }

    [Fact]
    public void RemoteAdminDismantlesAShrineThatTheServerHasNotLoaded()
    {
        World.Host();
        var shrine = World.ShrineZDO;
        // Moving the host player 900 units away unloads the shrine's instance on the server and
        // leaves only its ZDO.
        World.Player.transform.position = new Vector3(900f, 0f, 0f);
        Game.Step(1f);
        var remote = Game.Connect(7L, "remote", 70L, new Vector3(3f, 0f, 0f), out _);
        ZNet.instance.m_adminList.Add("remote");
        Assert.Null(ZNetScene.instance.FindInstance(shrine));
        // The dismantle RPC removes the ZDO even though no instance is loaded.
        remote.Invoke("Ravenstone_Dismantle", shrine.m_uid, false);
        Assert.Null(World.ShrineZDO);
    }

    [Fact]
    public void ShrineStaysWhileAGraveWaitsOrACallRunsOrTheAdminIsFar()
    {
        World.Host();
        var wearNTear = World.Shrine.GetComponent<WearNTear>();
        wearNTear.RPC_Remove(0L, false);
        World.Grave();
        // Three coins pay the fee, so the interaction starts a call.
        World.Player.GetInventory().AddItem("Coins", 3);
        World.Interact();
        wearNTear.Remove(false);
        Assert.Equal("The shrine is already calling a gravestone.", World.LastMessage);
        // After one second the call has finished, and the grave now waits at the shrine.
        Game.Step(1f);
        wearNTear.Remove(false);
        Assert.Equal("Empty the gravestone or wait for it to return before dismantling the shrine.", World.LastMessage);
        Game.Step(65f);
        // With the grave returned, only distance still blocks: at z 12 the player is too far to
        // dismantle.
        World.Player.transform.position = new Vector3(0f, 0f, 12f);
        Game.Step(0.1f);
        wearNTear.Remove(false);
        Assert.NotNull(World.ShrineZDO);
    }

    [Fact]
    public void ClientWhoIsNotAnAdminCanNeitherPlaceNorDismantle()
    {
        var server = World.Join();
        ZDOID sent = default;
        // Records the ZDOID the client sends when its placement goes through.
        server.Register<ZDOID>("Ravenstone_Placed", (_, id) => sent = id);
        var player = Game.SpawnPlayer(World.PlayerID, Vector3.zero);
        var piece = ZNetScene.instance.GetPrefab(RavenstoneShrinePlugin.ShrineHash).GetComponent<Piece>();
        // A non-admin's placement is refused before any shrine is created.
        Assert.False(player.TryPlacePiece(piece));
        Assert.Null(World.ShrineZDO);
        ZNet.instance.m_adminList.Add("client");
        Assert.True(player.TryPlacePiece(piece));
        Assert.Equal(World.ShrineZDO.m_uid, sent);
        ZNet.instance.m_adminList.Clear();
        Game.Step(0.1f);
        World.Shrine.GetComponent<WearNTear>().Remove(false);
        Assert.Equal("Only server administrators can dismantle the shrine.", World.LastMessage);
        Assert.NotNull(World.ShrineZDO);
    }
}
