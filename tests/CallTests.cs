/*
 * Exercises calling a gravestone at the shrine through the World and Game helpers: each test hosts
 * a fresh world, places graves, calls with some coins and then checks the message, the coins left,
 * where each grave ends up and which shrine effects show. Together they expect the caller's latest
 * non-empty grave to be chosen, three coins to be taken as the offering, each refusal to give its
 * own message, and a called grave to be held at the return point until its time runs out.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RavenstoneShrine.Tests;

public class CallTests
{
    [Fact]
    public void CallTakesTheOfferingAndBringsTheGraveToTheReturnPoint()
    {
        World.Host();
        var grave = World.Grave();
        World.Call(coins: 5);
        Assert.Equal("Your gravestone has been called.", World.LastMessage);
        // Five coins were given and three were taken as the offering, which leaves two.
        Assert.Equal(2, World.Coins);
        Assert.True(World.AtReturnPoint(grave));
    }

    [Fact]
    public void LatestOwnNonEmptyGraveIsCalled()
    {
        World.Host();
        var older = World.Grave();
        var latest = World.Grave(x: 520f);
        // A later grave owned by another player and a later empty grave of the caller must both be
        // passed over in favour of the latest own grave.
        World.Grave(playerID: 99L, x: 540f);
        var empty = Game.CreateGrave(new Vector3(560f, 0f, 0f), World.PlayerID, 0L, new Inventory());
        World.Call();
        Assert.Equal([false, true, false], new[] { older, latest, empty }.Select(World.AtReturnPoint));
    }

    [Fact]
    public void PaidOfferingComesBackOrDropsWhenTheCallFailsAfterPayment()
    {
        World.Host();
        World.Grave();
        var inventory = World.Player.GetInventory();
        // Pays first, then moves another player's grave onto the return point before the next
        // step, so the call fails after the coins are gone. The stray grave is emptied at the end
        // so that the next round can start clear.
        void CallWhileAnotherGraveArrives(bool fillInventory)
        {
            var other = World.Grave(playerID: 99L);
            inventory.AddItem("Coins", 3);
            World.Interact();
            Assert.Equal(0, World.Coins);
            // With the inventory filled with wood there is no room for a refund, so the three
            // coins are expected to drop into the world instead.
            if (fillInventory) inventory.AddItem("Wood", 32 * 50);
            other.SetPosition(World.ReturnPoint);
            Game.Step(1f);
            Assert.Equal("Clear the gravestone at the shrine first.", World.LastMessage);
            other.Set(ZDOVars.s_items, new Inventory().Save());
        }
        CallWhileAnotherGraveArrives(fillInventory: false);
        Assert.Equal(3, World.Coins);
        inventory.GetAllItems().Clear();
        CallWhileAnotherGraveArrives(fillInventory: true);
        Assert.Equal(0, World.Coins);
        Assert.NotNull(World.Find("Coins"));
    }

    [Fact]
    public void EachRefusalGivesItsMessage()
    {
        World.Host();
        var plugin = RavenstoneShrinePlugin.Instance;
        string Refusal(int coins)
        {
            World.Call(coins);
            return World.LastMessage;
        }
        Assert.Equal("You have no remaining gravestones to call.", Refusal(0));
        var grave = World.Grave();
        Assert.Equal("Offering required: 3 × Coins.", Refusal(0));
        // A grave in use and a grave owned by another peer count alike and give the same refusal.
        grave.Set(ZDOVars.s_inUse, 1);
        Assert.Equal("Your latest gravestone is in an active area or in use. Try again when the area unloads.", Refusal(0));
        grave.Set(ZDOVars.s_inUse, 0);
        grave.SetOwner(99L);
        Assert.Equal("Your latest gravestone is in an active area or in use. Try again when the area unloads.", Refusal(0));
        grave.SetOwner(0L);
        plugin.FeePrefab.Value = "Nothing";
        Assert.Equal("The shrine's payment item is unavailable.", Refusal(0));
        plugin.FeePrefab.Value = "Coins";
        World.ShrineZDO.Set(RavenstoneShrinePlugin.Placed, false);
        Assert.Equal("Move closer to an active shrine.", Refusal(0));
        World.ShrineZDO.Set(RavenstoneShrinePlugin.Placed, true);
        // After a step six units away from the shrine the player counts as out of reach, even
        // though the shrine is placed.
        World.Player.transform.position = new Vector3(0f, 0f, -6f);
        Game.Step(0.1f);
        Assert.Equal("Move closer to an active shrine.", Refusal(0));
        World.Player.transform.position = Vector3.zero;
        Game.Step(0.1f);
        Assert.Equal("Your gravestone has been called.", Refusal(3));
        // The grave called a moment ago still waits at the shrine, so a new grave is refused until
        // it is cleared.
        World.Grave();
        Assert.Equal("Clear the gravestone at the shrine first.", Refusal(3));
    }

    [Fact]
    public void FireShowsWhileAGraveWaitsAndTheShieldOtherwise()
    {
        World.Host();
        var shrine = World.Shrine.transform;
        bool Shows(string effect) => shrine.Find(effect).gameObject.activeSelf;
        Assert.Equal((false, true, false), (Shows("AreaFire"), Shows("FireShield"), Shows("FireEnchant")));
        var dome = shrine.Find("FireShield/AreaDamageShield");
        var turn = dome.localRotation;
        Game.Step(1f);
        // The shield dome is expected to have turned by more than five degrees within one second.
        Assert.True(Quaternion.Angle(turn, dome.localRotation) > 5f);
        World.Grave();
        World.Call();
        Assert.Equal((true, false, true), (Shows("AreaFire"), Shows("FireShield"), Shows("FireEnchant")));
        // After 65 seconds the call is over and the fire gives way to the shield again.
        Game.Step(65f);
        Assert.Equal((false, true), (Shows("AreaFire"), Shows("FireShield")));
    }

    [Fact]
    public void CalledGraveIsHeldAtTheAltarAndReleasedOnReturn()
    {
        World.Host();
        var origin = new Vector3(40f, 0f, 0f);
        World.Grave(x: origin.x).SetPosition(origin);
        Game.Step(0.1f);
        World.Call();
        var grave = World.Instance("Player_tombstone");
        var body = grave.GetComponent<Rigidbody>();
        var sync = grave.GetComponent<ZSyncTransform>();
        Assert.Equal((true, false, false), (body.isKinematic, body.useGravity, sync.enabled));
        // Nudging the grave upward checks that the hold pulls it back on every step, not only at
        // the moment of the call.
        grave.transform.position += Vector3.up;
        Game.Step(0.1f);
        Assert.True((grave.transform.position - World.ReturnPoint).sqrMagnitude < 0.0001f);
        // Once the time is up the body and its sync are restored and the grave is back at the spot
        // it was called from.
        Game.Step(65f);
        Assert.Equal((false, true, true), (body.isKinematic, body.useGravity, sync.enabled));
        Assert.True((grave.transform.position - origin).sqrMagnitude < 0.0001f);
    }
}
