/*
 * Checks the shrine's messages and its network path. MessageTests switch the shared localization
 * to German, pass raw strings to ShrineMessages.Translate, and leave a world during a paid call to
 * see that the next world starts fresh. RemoteTests connect fake clients through Game.Connect,
 * register the Ravenstone_ RPCs such a client would receive, and drive Begin and Commit against
 * the hosting server. They also join as a client and get answers both from the real server and
 * from an impostor peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RavenstoneShrine.Tests;

public class MessageTests
{
    [Fact]
    public void RefusalReachesAGermanPlayerInGerman()
    {
        World.Host();
        World.Grave();
        Localization.instance.SetLanguage("German");
        try
        {
            World.Call(coins: 0);
            Assert.Equal("Benötigte Opfergabe: 3 × Münzen.", World.LastMessage);
            // Countdown shows the five seconds left as minutes and seconds, in German.
            Assert.Equal("Rückkehr in 00:05", ShrineRecovery.Countdown(WithDeadline(5)));
        }
        finally
        {
            // The localization instance is shared by all tests, so English is restored even when
            // an assertion fails.
            Localization.instance.SetLanguage("English");
        }
    }

    /// <summary>
    /// Makes a grave whose return deadline lies the given number of seconds past the server time,
    /// stored in ticks.
    /// </summary>
    private static ZDO WithDeadline(int seconds)
    {
        var zdo = World.Grave();
        zdo.Set(World.ReturnDeadline, ZNet.instance.GetTime().Ticks + seconds * TimeSpan.TicksPerSecond);
        return zdo;
    }

    [Fact]
    public void TranslateRebuildsTheOfferingAndPassesOtherTextOn()
    {
        World.Host(placeShrine: false);
        // Only an offering line that has both a count and an item name is rebuilt with the × sign.
        // An unknown item keeps its name, and a line missing either part passes through unchanged.
        Assert.Equal("Offering required: 2 × Wood.", ShrineMessages.Translate("Offering required: 2 x Wood."));
        Assert.Equal("Offering required: 2 × Mystery.", ShrineMessages.Translate("Offering required: 2 x Mystery."));
        Assert.Equal("Offering required:  x Wood.", ShrineMessages.Translate("Offering required:  x Wood."));
        Assert.Equal("Offering required: 2 x .", ShrineMessages.Translate("Offering required: 2 x ."));
        Assert.Equal("[E] Call your gravestone", ShrineMessages.Translate("[$KEY_Use] $ravenstone_call_grave"));
        var localization = Localization.instance;
        // With no localization at all, a key is returned exactly as given.
        Localization.instance = null;
        try
        {
            Assert.Equal("$ravenstone_called", ShrineMessages.Translate("$ravenstone_called"));
        }
        finally
        {
            Localization.instance = localization;
        }
    }

    [Fact]
    public void SecondWorldStartsCleanAfterLeavingDuringACall()
    {
        World.Host();
        var pin = World.DieFarAway(new Vector3(500f, 0f, 300f));
        World.Call();
        World.Grave();
        World.Player.GetInventory().AddItem("Coins", 3);
        World.Interact();
        // Leaving during the paid call must leave the map pin at its old x of 500, and it must not
        // block the call in the next world.
        Game.Leave();
        Assert.Equal(500f, pin.m_pos.x);
        World.Host();
        World.Grave();
        World.Call();
        Assert.Equal("Your gravestone has been called.", World.LastMessage);
    }
}

public class RemoteTests
{
    private static readonly Vector3 NearShrine = new(1f, 0f, 0f);

    /// <summary>
    /// A fake remote player. It records the token from the last quote, each result message, how
    /// many summon effects it saw and the size of the pin snapshot; PinBytes stays -1 until a
    /// snapshot arrives.
    /// </summary>
    private sealed class Client
    {
        internal readonly ZRpc Rpc;
        internal readonly ZNetPeer Peer;
        internal readonly List<string> Results = new();
        internal long Token;
        internal int Effects;
        internal int PinBytes = -1;

        internal Client(long uid, Vector3 position)
        {
            // The third argument is uid times ten, so client 7 owns the graves placed with
            // playerID 70.
            Rpc = Game.Connect(uid, "remote" + uid, uid * 10, position, out Peer);
            Rpc.Register<long, string, int>("Ravenstone_Quote", (_, token, _, _) => Token = token);
            Rpc.Register<long, string>("Ravenstone_Result", (_, _, message) => Results.Add(message));
            Rpc.Register<ZDOID>("Ravenstone_SummonEffect", (_, _) => ++Effects);
            Rpc.Register<ZPackage>("Ravenstone_MapPins", (_, snapshot) => PinBytes = snapshot.Size());
        }

        internal void Begin() => Rpc.Invoke("Ravenstone_Begin", World.ShrineZDO.m_uid);
        internal void Commit(bool paid = true) => Rpc.Invoke("Ravenstone_Commit", Token, paid);
    }

    [Fact]
    public void RemotePlayersCallRunsThroughTheServersHandlers()
    {
        World.Host();
        var client = new Client(7L, NearShrine);
        var grave = World.Grave(playerID: 70L);
        client.Begin();
        Assert.NotEqual(0L, client.Token);
        client.Commit();
        Game.Step(1f);
        Assert.Equal([""], client.Results);
        // One summon effect and a 32-byte pin snapshot are expected for a single successful call.
        Assert.Equal((1, 32), (client.Effects, client.PinBytes));
        Assert.True(World.AtReturnPoint(grave));
    }

    [Fact]
    public void ServerRefusesStaleBusyAndChangedRequests()
    {
        World.Host();
        var client = new Client(7L, NearShrine);
        var other = new Client(8L, NearShrine);
        World.Grave(playerID: 70L);
        World.Grave(playerID: 80L);
        // Token 12345 was never quoted, so this commit gets the expired message. The next Begin
        // and Commit then meet a newer grave placed in between, which gives the changed message.
        client.Rpc.Invoke("Ravenstone_Commit", 12345L, true);
        client.Begin();
        World.Grave(playerID: 70L, x: 520f);
        client.Commit();
        Game.Step(2f);
        client.Begin();
        client.Commit();
        // The second step let client 7's call go ahead, so the other client finds the shrine busy.
        other.Begin();
        other.Commit(paid: false);
        Assert.Equal(["The shrine request expired.", "Your latest gravestone changed. Try again.", "The shrine is already calling a gravestone."], client.Results.GetRange(0, 2).Append(other.Results[0]));
    }

    [Fact]
    public void ServerIgnoresPeersThatAreNotReadyAndRepeatsWithinASecondAndAHalf()
    {
        World.Host();
        var client = new Client(7L, NearShrine);
        client.Begin();
        client.Begin();
        Game.Step(1.6f);
        client.Begin();
        // Two Begins within a second and a half count as one, and so does the one after 1.6
        // seconds. Once the peer's uid is zero it is ignored, which leaves two results in all.
        client.Peer.m_uid = 0L;
        Game.Step(1.6f);
        client.Begin();
        Assert.Equal(2, client.Results.Count);
    }

    [Fact]
    public void ClientPaysTheServersQuoteAndIgnoresAnswersFromElsewhere()
    {
        var server = World.Join();
        var (impostor, impostorsServer) = ZRpc.Pair();
        // The impostor also claims to be a server, but its quote and its result are expected to be
        // ignored. Only the real server's quote is committed, and three of the five coins are
        // paid.
        ZNet.instance.OnNewConnection(new ZNetPeer(impostorsServer, 5L, "impostor") { m_server = true });
        var commits = new List<(long, bool)>();
        server.Register<ZDOID>("Ravenstone_Begin", (_, _) => { });
        server.Register<long, bool>("Ravenstone_Commit", (_, token, paid) => commits.Add((token, paid)));
        var player = Game.SpawnPlayer(World.PlayerID, Vector3.zero);
        player.GetInventory().AddItem("Coins", 5);
        ShrineRecovery.Request(new ZDOID(1L, 1u));
        impostor.Invoke("Ravenstone_Quote", 9L, "Coins", 3);
        server.Invoke("Ravenstone_Quote", 9L, "Coins", 3);
        impostor.Invoke("Ravenstone_Result", 9L, "The shrine request expired.");
        Assert.Equal([(9L, true)], commits);
        Assert.Equal(2, World.Coins);
        server.Invoke("Ravenstone_Result", 9L, "");
        Assert.Equal(["Your gravestone has been called."], MessageHud.instance.m_messages);
    }
}
