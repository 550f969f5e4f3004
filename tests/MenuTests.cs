/*
 * These tests run the main menu fire through World.Menu and read the smoke particle system it
 * returns: its lifetime, emission rate and force over lifetime. The optional callback receives log
 * lines, from which the first test parses each reported rate. The tests check that the game's own
 * values hold for the first readings, then the tuned ones, and that nothing changes when menu
 * tuning is switched off.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void MenuFireSmokeIsTunedFourSecondsIn()
    {
        using var game = new Game();
        var rates = new List<float>();
        // Each line's number after "rate=" is read up to the next space, with the invariant
        // culture so a decimal point always parses.
        ParticleSystem smoke = game.World.Menu(8, 1f, 0f, 0.5f, line => rates.Add(float.Parse(line.Split("rate=")[1].Split(' ')[0], CultureInfo.InvariantCulture)));
        // The first three readings still show the game's rate of 10, before the tuning sets in.
        Assert.Equal(new[] { 10f, 10f, 10f }, rates.Take(3));
        Assert.Contains("[menu] menu fire smoke 'smoke_menu': lifetime now 10.0, rate now 20.0", game.Log);
        Assert.Equal(10f, smoke.main.startLifetimeMultiplier);
        // The expected x force is 0.5, the last value passed to Menu, times 2.5, divided by the
        // new lifetime of 10, which gives 0.125.
        Assert.Equal(0.5f * 2.5f / 10f, smoke.forceOverLifetime.x.constant, 4);
        Assert.Equal((0.4f, 0.6f), (smoke.forceOverLifetime.y.constantMin, smoke.forceOverLifetime.y.constantMax));
        // After the fourth reading the rate no longer holds one value.
        Assert.True(rates.Skip(4).Distinct().Count() > 1);
    }

    [Fact]
    public void NoWindIsAddedTowardTheCamera()
    {
        using var game = new Game();
        // With the pair (0, -1) in place of the first test's (1, 0), neither x nor z gets any
        // force.
        ParticleSystem smoke = game.World.Menu(6, 0f, -1f, 0.5f);
        Assert.Equal(0f, smoke.forceOverLifetime.x.constant, 4);
        Assert.Equal(0f, smoke.forceOverLifetime.z.constant, 4);
    }

    [Fact]
    public void MenuFireIsLeftAloneWhenSwitchedOff()
    {
        using var game = new Game("[1 General]\nAffect main menu fire = false\n");
        ParticleSystem smoke = game.World.Menu(6, 1f, 0f, 0.5f);
        // Lifetime 4, rate 10 and zero x force are the game's own values left in place.
        Assert.Equal(4f, smoke.main.startLifetimeMultiplier);
        Assert.Equal(10f, smoke.emission.rateOverTime.constant);
        Assert.Equal(0f, smoke.forceOverLifetime.x.constant);
    }
}
