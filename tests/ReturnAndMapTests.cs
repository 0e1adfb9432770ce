/*
 * Drives a gravestone call through the test world, then checks what happens when the call's return
 * time runs out and how death pins follow the grave on the map. Each test starts from World.Host,
 * moves time forward with Game.Step and reads results back from the grave's ZDO, the tombstone's
 * container title, the last message or the minimap pins. One test changes shared plug-in config
 * and puts it back in a finally block, so later tests see the default.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RavenstoneShrine.Tests;

public class ReturnTests
{
    [Fact]
    public void CalledGraveCountsDownAndGoesBackWhenItExpires()
    {
        World.Host();
        var grave = World.Grave();
        World.Call();
        Game.Step(1f);
        World.Instance("Player_tombstone").GetComponent<TombStone>().Interact(World.Player, false, false);
        // One second after the call, the 60 s return time shows as 00:59 in the container title.
        Assert.Equal("Tombstone (Returns in 00:59)", InventoryGui.instance.m_containerName.text);
        InventoryGui.instance.Hide();
        // Leaving clears the plug-in's lists, as a server restart does; the deadline stays on the grave.
        ShrineRecovery.Clear();
        // 65 s passes the 60 s deadline, which is read from the grave itself, so the grave goes
        // back to x 500, z 300 even with the lists cleared.
        Game.Step(65f);
        Assert.Equal((500f, 300f), (grave.GetPosition().x, grave.GetPosition().z));
    }

    [Fact]
    public void CountdownRoundsUpAndShowsHoursPastAnHour()
    {
        World.Host();
        var grave = World.Grave();
        var now = ZNet.instance.GetTime().Ticks;
        string Left(double seconds)
        {
            grave.Set(World.ReturnDeadline, now + (long)(seconds * TimeSpan.TicksPerSecond));
            return ShrineRecovery.Countdown(grave);
        }
        // 59.2 s rounds up to one minute. 3700.5 s rounds up to 3701 s, which is 1 h 1 min 41 s
        // and so gains an hours field. A deadline 5 s past reads 00:00, not a negative time.
        Assert.Equal(["Returns in 01:00", "Returns in 01:01:41", "Returns in 00:00"], new[] { Left(59.2), Left(3700.5), Left(-5) });
        // Setting the deadline to tick zero counts as no deadline, so no countdown is shown.
        Assert.Null(Left(-now / (double)TimeSpan.TicksPerSecond));
    }

    [Fact]
    public void ExpiredGraveIsRefusedAndAGraveInUseOrEmptiedStays()
    {
        World.Host();
        var grave = World.Grave(x: 30f);
        World.Call();
        var tombStone = World.Instance("Player_tombstone").GetComponent<TombStone>();
        tombStone.Interact(World.Player, false, false);
        // The tombstone is still open when the deadline passes, so the grave stays at the return
        // point.
        Game.Step(65f);
        Assert.True(World.AtReturnPoint(grave));
        InventoryGui.instance.Hide();
        Assert.False(tombStone.Interact(World.Player, false, false));
        Assert.Equal("The offering expired. Your gravestone is returning.", World.LastMessage);
        // Saving an empty inventory as the grave's items empties it, and two more seconds still
        // leave it in place.
        grave.Set(ZDOVars.s_items, new Inventory().Save());
        Game.Step(2f);
        Assert.True(World.AtReturnPoint(grave));
    }

    [Fact]
    public void ReturnTimeOfZeroKeepsTheGrave()
    {
        World.Host();
        var grave = World.Grave();
        // A return time of zero turns off the countdown. Finally restores 60 because the config is
        // shared with the other tests.
        RavenstoneShrinePlugin.Instance.ReturnSeconds.Value = 0;
        try
        {
            World.Call();
            Game.Step(120f);
        }
        finally
        {
            RavenstoneShrinePlugin.Instance.ReturnSeconds.Value = 60;
        }
        Assert.True(World.AtReturnPoint(grave));
        Assert.Null(ShrineRecovery.Countdown(grave));
    }
}

public class MapPinTests
{
    [Fact]
    public void CalledGravesPinShowsAtTheShrineAndIsSavedAtItsRealPlace()
    {
        World.Host();
        var death = new Vector3(500f, 0f, 300f);
        var pin = World.DieFarAway(death);
        World.Call();
        Game.Step(3f);
        Assert.True((pin.m_pos - World.ReturnPoint).sqrMagnitude < 0.01f);
        // Reads the saved map data back in order: the first int, then the pin's name and position.
        // The position must be the real place of death, not the shrine.
        var saved = new ZPackage(Minimap.instance.GetMapData());
        Assert.Equal((1, pin.m_name, death.x), (saved.ReadInt(), saved.ReadString(), saved.ReadVector3().x));
        // Saving does not disturb the shown pin, which stays at the shrine.
        Assert.True((pin.m_pos - World.ReturnPoint).sqrMagnitude < 0.01f);
        Game.Step(65f);
        // Once the return time has passed, the pin is back at the place of death.
        Assert.Equal(death.x, pin.m_pos.x);
    }

    [Fact]
    public void SnapshotMovesTheOneMatchingDeathPin()
    {
        World.Host(placeShrine: false);
        var origin = new Vector3(100f, 0f, 100f);
        var destination = new Vector3(0f, 0f, 0f);
        Minimap.PinData Pin(string name, float dx, bool save = true) =>
            Minimap.instance.AddPin(origin + new Vector3(dx, 0f, 0f), Minimap.PinType.Death, name, save);
        // The pins lie 1, 2, 0 and 5 units east of the origin. The unsaved pin and the one 5 units
        // off are never picked.
        var day1 = Pin("$hud_mapday 1", 1f);
        var day2 = Pin("$hud_mapday 2", 2f);
        var unsaved = Pin("$hud_mapday 2", 0f, save: false);
        var far = Pin("$hud_mapday 2", 5f);
        void Apply(int bytesMore, params long[] timesOfDeath)
        {
            var snapshot = new ZPackage();
            foreach (var time in timesOfDeath)
            {
                snapshot.Write(origin);
                snapshot.Write(destination);
                snapshot.Write(time);
            }
            // Each record is two Vector3 values and a long. Trailing ushorts make the package
            // length no longer a whole number of records.
            for (var i = 0; i < bytesMore; ++i) snapshot.Write((ushort)0);
            ShrineMapPins.Apply(snapshot);
        }
        bool Moved(Minimap.PinData pin) => pin.m_pos.x == 0f;
        // Two days of 1800 s each, so this time of death falls on day 2 and matches that label.
        var day2Ticks = 2L * 1800L * TimeSpan.TicksPerSecond;
        // The day label picks its pin; each pin is claimed once, so the second record finds none.
        Apply(0, day2Ticks, day2Ticks);
        Assert.Equal([false, true, false, false], new[] { day1, day2, unsaved, far }.Select(Moved));
        // Without a day, two saved pins in range make the match ambiguous: nothing moves, and day 2 is back.
        Apply(0, 0L);
        Assert.Equal([false, false], new[] { day1, day2 }.Select(Moved));
        // 3600 s also falls on day 2, so this snapshot moves day 2 again.
        Apply(0, 3600L * TimeSpan.TicksPerSecond);
        // A snapshot of a wrong length is dropped whole: day 2 stays moved.
        Apply(1, 0L);
        Assert.True(Moved(day2));
    }
}
