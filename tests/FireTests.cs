/*
 * These tests build a world through Game, set its fuel, wind, rain, roof pieces or settings text,
 * advance simulated time with Run, and then check the flame factor, the hidden and wet flags and
 * the light intensity. Each test owns its Game in a using declaration, so its settings folder and
 * console capture end with the test. Tests that never call Fuel still expect HalfFuelFlame once
 * settled, so they depend on the world's starting fuel giving that flame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class FireTests
{
    // The flame at fuel 5 of 10: the flame-height curve read at 0.375 between its two fuel levels.
    private const float HalfFuelFlame = 0.906f;

    // The light's spread against its mean over five seconds, sampled ten times a second.
    private static float Swing(World world)
    {
        // Fifty samples taken 0.1 s apart cover five seconds. The world keeps running, so each
        // call moves the fire on by that much.
        var samples = new List<float>();
        for (int i = 0; i < 50; i++)
        {
            world.Run(0.1f);
            samples.Add(world.FlameLight.intensity);
        }
        float mean = samples.Average();
        // This is the population standard deviation divided by the mean, so a dim low-fuel light
        // and a bright one are compared by relative flicker. If every sample is zero, the result
        // is 0/0, which is NaN, so it is only used on a lit fire.
        return (float)Math.Sqrt(samples.Average(s => (s - mean) * (s - mean))) / mean;
    }

    [Fact]
    public void FuelSetsFlameAndLightAndLowFuelFlickersMore()
    {
        using var game = new Game();
        World world = game.World;
        world.Fuel(10);
        // Eight seconds lets the refuel flare from the next test die away before the flame is
        // read, to two decimals.
        world.Run(8);
        Assert.Equal(1.75f, world.FlameFactor, 2);
        float fullSwing = Swing(world);
        // Swing has already run five more seconds, so the light is read 13 s after refuelling.
        Assert.InRange(world.FlameLight.intensity, 0.85f, 1.15f);
        world.Fuel(1);
        world.Run(8);
        Assert.Equal(0.4f, world.FlameFactor, 2);
        Assert.InRange(world.FlameLight.intensity, 0.3f, 0.6f);
        // At fuel 1 the relative flicker must be more than half again the full-fuel flicker.
        Assert.True(Swing(world) > 1.5f * fullSwing);
    }

    [Fact]
    public void AddingFuelFlaresTheFlameForAFewSeconds()
    {
        using var game = new Game();
        World world = game.World;
        world.Fuel(2);
        world.Run(6);
        // Fuel sets the level rather than adding to it, which is why 8 is expected to settle at
        // the fuel-8 value.
        world.Fuel(8);
        var flame = new List<float>();
        // Ten one-second readings: the last one is taken ten seconds after refuelling.
        for (int i = 0; i < 10; i++)
        {
            world.Run(1);
            flame.Add(world.FlameFactor);
        }
        // Fuel 8 of 10 settles at 1.41; the flare holds about 40% above what the flame has eased to.
        Assert.Equal(1.41f, flame.Last(), 2);
        Assert.InRange(flame.Max(), 1.6f, 2.1f);
        // The peak must fall in the first five readings, so the flare is over within five seconds.
        Assert.True(flame.IndexOf(flame.Max()) < 5);
    }

    [Fact]
    public void WindShrinksThenBlowsOutAnExposedFireUntilItDrops()
    {
        using var game = new Game();
        World world = game.World;
        world.Wind(0.5f);
        world.Run(5);
        // At wind 0.5 the flame shrinks below 80% of the calm half-fuel flame but stays visible.
        Assert.InRange(world.FlameFactor, 0.3f, 0.8f * HalfFuelFlame);
        Assert.False(world.FlameHidden);
        // At wind 0.9 the flame is blown out within six seconds: it is hidden, its light is
        // exactly 0, and it counts as wet.
        world.Wind(0.9f);
        world.Run(6);
        Assert.True(world.FlameHidden);
        Assert.Equal(0f, world.FlameLight.intensity);
        Assert.True(world.Wet);
        world.Wind(0f);
        // Ten calm seconds bring back the full half-fuel flame, not a smaller one.
        world.Run(10);
        Assert.False(world.FlameHidden);
        Assert.False(world.Wet);
        Assert.Equal(HalfFuelFlame, world.FlameFactor, 2);
    }

    [Theory]
    [InlineData("piece_jackoturnip(Clone)", null)]
    [InlineData("fire_pit(Clone)", "[4 Flames wind and rain]\nEnhanced wind blowout = Off\n")]
    public void SealedLanternsAndBlowoutOffAreNeverBlownOut(string name, string settings)
    {
        using var game = new Game(settings);
        World world = game.World;
        // The rename happens after the world is built, so the exemption has to be decided from the
        // name while the fire runs.
        world.Fire.name = name;
        world.Wind(0.9f);
        world.Run(10);
        Assert.False(world.FlameHidden);
        Assert.False(world.Wet);
    }

    [Fact]
    public void RoofShieldsTheFireFromWindAndRain()
    {
        using var game = new Game();
        World world = game.World;
        // A 12 by 12 roof 3 up over the origin keeps both wind 0.9 and rain off, so even the flame
        // size is untouched after 30 s.
        world.Piece("wood_roof", new Vector3(0f, 3f, 0f), new Vector3(12f, 0.2f, 12f));
        world.Wind(0.9f);
        world.Rain(true);
        world.Run(30);
        Assert.False(world.FlameHidden);
        Assert.False(world.Wet);
        Assert.Equal(HalfFuelFlame, world.FlameFactor, 2);
    }

    [Fact]
    public void RainSoaksAnExposedFireUntilItLooksOutThenItDries()
    {
        // Rain dwindle time is set to 20, so the fire looks out after 20 s of rain: 5 s in, it is
        // shrunk but not yet wet, and after 15 s more it is hidden and wet.
        using var game = new Game("[4 Flames wind and rain]\nRain dwindle time = 20\n");
        World world = game.World;
        world.Rain(true);
        world.Run(5);
        Assert.False(world.Wet);
        Assert.InRange(world.FlameFactor, 0.1f, 0.8f * HalfFuelFlame);
        world.Run(15);
        Assert.True(world.FlameHidden);
        Assert.True(world.Wet);
        world.Rain(false);
        // Ten dry seconds after the rain stops are enough to relight it.
        world.Run(10);
        Assert.False(world.FlameHidden);
        Assert.False(world.Wet);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("[3 Flames]\nFuel puff particles = true\n", true)]
    public void OnlyParticleFuelEffectsAreSwitchedOff(string settings, bool particlesKept)
    {
        using var game = new Game(settings);
        // The sequence compare depends on order: the first fuel effect is the particle one, which
        // defaults to off, and the second always stays on.
        Assert.Equal(new[] { particlesKept, true }, game.World.FuelEffects.Select(e => e.m_enabled));
    }

    [Theory]
    [InlineData("[1 General]\nFlame effects = false\n")]
    [InlineData("[1 General]\nEnabled = false\n")]
    public void SwitchedOffFlamesKeepTheGamesLook(string settings)
    {
        // With either switch off the flame factor stays at 1 at fuel 1 and at fuel 10, wind 0.7
        // does not hide it, and the light stays in its normal range.
        using var game = new Game(settings);
        World world = game.World;
        world.Fuel(1);
        world.Run(4);
        Assert.Equal(1f, world.FlameFactor);
        world.Fuel(10);
        world.Wind(0.7f);
        world.Run(6);
        Assert.Equal(1f, world.FlameFactor);
        Assert.False(world.FlameHidden);
        Assert.InRange(world.FlameLight.intensity, 0.85f, 1.15f);
    }
}
