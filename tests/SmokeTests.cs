/*
 * These tests watch the puffs in World.Puffs, with the newest always last, as the spawner makes
 * them and the renderer records each one's drawn size. Top gives the highest puff's height above
 * the spawner. Fresh steps in 0.02 s frames until a new puff is appended. Tests compare rise
 * speed, lifetime, size, spawn interval and puff count under settings, wind, weather and built
 * pieces.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SmokeTests
{
    /// <summary>
    /// With fuel smoke strength at 0, rise speed follows the Rise speed setting alone, as the start
    /// test shows with an exact 3.
    /// </summary>
    private const string EvenFire = "[2 Global]\nFuel smoke strength (Global) = 0\n";

    private static float Top(World world) => world.Puffs.Max(p => p.transform.position.y) - world.Spawner.transform.position.y;

    // Plays frame by frame until a new puff comes out, and gives it.
    private static Smoke Fresh(World world)
    {
        // Puffs must already hold one puff, or Last throws, and the loop only ends if the spawner
        // keeps producing.
        Smoke last = world.Puffs.Last();
        while (world.Puffs.Last() == last) world.Run(0.02f);
        return world.Puffs.Last();
    }

    [Fact]
    public void PuffsRiseAtTheirOwnSpeedAndAreDrawnNarrowThenWide()
    {
        using var game = new Game(EvenFire);
        World world = game.World;
        world.Run(3);
        // Default Rise speed 1.5 with up to 20% variance gives 1.2 to 1.8. The 1e-4 margin allows
        // for float rounding.
        Assert.All(world.Puffs, p => Assert.InRange(p.m_vel.y, 1.2f - 1e-4f, 1.8f + 1e-4f));
        // More than three distinct speeds show that the variance is applied to each puff.
        Assert.True(world.Puffs.Select(p => p.m_vel.y).Distinct().Count() > 3);
        Assert.Equal(25f, world.Puffs[0].m_ttl);
        Fresh(world);
        // The newest puff starts at 0.35 within 20%.
        Assert.InRange(world.NewestSize, 0.35f * 0.8f, 0.35f * 1.2f);
        world.Run(20);
        Smoke old = world.Puffs[0];
        // Full size by then, and grown past a quarter of its life toward Smoke expansion (1.6).
        Assert.InRange(world.Renderer.m_drawnSize[old], 1.2f * 0.8f, 1.6f * 1.2f);
    }

    [Fact]
    public void WindBendsTheColumnDownwind()
    {
        using var game = new Game();
        World world = game.World;
        world.Wind(1f);
        world.Run(10);
        Assert.True(world.Puffs.Average(p => p.transform.position.x) > 2f);
        Assert.True(Mathf.Abs(world.Puffs.Average(p => p.transform.position.z)) < 1f);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UnderARoofPuffsSpreadAndLeaveByAnOpening(bool opening)
    {
        using var game = new Game();
        World world = game.World;
        world.Fuel(10);
        // Four walls 3 high, each 5.4 long at 2.6 from the centre, close in the fire on all sides.
        foreach (var (x, z, sx, sz) in new[] { (0f, 2.6f, 5.4f, 0.2f), (0f, -2.6f, 5.4f, 0.2f), (2.6f, 0f, 0.2f, 5.4f), (-2.6f, 0f, 0.2f, 5.4f) })
            world.Piece("wood_wall", new Vector3(x, 1.5f, z), new Vector3(sx, 3f, sz));
        if (opening)
        {
            // The two roof pieces span x from -2.7 to 0.8 and from 2.3 to 2.7, which leaves a 1.5
            // m gap from 0.8 to 2.3 along the whole z length.
            world.Piece("wood_roof", new Vector3(-0.95f, 3.1f, 0f), new Vector3(3.5f, 0.2f, 5.4f));
            world.Piece("wood_roof", new Vector3(2.5f, 3.1f, 0f), new Vector3(0.4f, 0.2f, 5.4f));
        }
        else world.Piece("wood_roof", new Vector3(0f, 3.1f, 0f), new Vector3(5.4f, 0.2f, 5.4f));
        world.Run(20);
        if (opening) Assert.True(Top(world) > 10f);
        else
        {
            Assert.True(Top(world) < 2.5f);
            // Held under the closed roof, puffs spread sideways past 1.5 in x plus z distance.
            Assert.True(world.Puffs.Max(p => Mathf.Abs(p.transform.position.x) + Mathf.Abs(p.transform.position.z)) > 1.5f);
        }
    }

    [Theory]
    [InlineData("iron_grate", "", true)]
    [InlineData("wood_floor", "", false)]
    [InlineData("wood_floor", "wood_floor", true)]
    public void PuffsPassOnlyThroughIgnoredPieces(string piece, string extra, bool passes)
    {
        // An empty list still leaves iron_grate ignored. Listing wood_floor makes the floor pass
        // smoke too.
        using var game = new Game("[1 General]\nExtra ignored object ids = " + extra + "\n");
        World world = game.World;
        // A 30 by 30 floor at 2.5 up. Passing means some puff gets above 3.
        world.Piece(piece, new Vector3(0f, 2.5f, 0f), new Vector3(30f, 0.2f, 30f));
        world.Run(10);
        Assert.Equal(passes, Top(world) > 3f);
    }

    [Theory]
    [InlineData("cold", 30f)]
    [InlineData("freezing", 20f)]
    public void ColdWeatherCapsTheRise(string weather, float cap)
    {
        using var game = new Game();
        World world = game.World;
        world.Fuel(10);
        world.Weather(weather);
        world.Run(40);
        // The highest puff must reach at least 80% of the cap and stay within 1 above it: 30 for
        // cold, 20 for freezing.
        Assert.InRange(Top(world), cap * 0.8f, cap + 1f);
    }

    [Fact]
    public void RainAgesPuffsFaster()
    {
        int Live(bool rain)
        {
            // Max amount 1000 keeps the cap from limiting either count, and zero timing variance
            // gives both runs the same spawns. That way, the ratio of live puffs reflects only how
            // fast rain ages them.
            using var game = new Game("[8 Performance]\nMax amount = 1000\n[5 Smoke]\nSpawn timing variance = 0\n");
            game.World.Fuel(10);
            game.World.Rain(rain);
            game.World.Run(40);
            return game.World.Puffs.Count;
        }
        float dry = Live(false), wet = Live(true);
        Assert.InRange(wet / dry, 0.7f, 0.9f);
    }

    [Fact]
    public void WeakFirePuffsAreSmallerSlowerAndMoreFrequent()
    {
        using var game = new Game();
        // Both readings share one world, so the fuel-1 reading follows on from the fuel-10 one.
        World world = game.World;
        (float size, float rise, float interval) Look(float fuel)
        {
            world.Fuel(fuel);
            world.Run(5);
            Smoke fresh = Fresh(world);
            world.Run(2);
            // Two more seconds after spawning let the fresh puff reach a drawn size and speed
            // before they are read, together with the spawner's current interval.
            return (world.Renderer.m_drawnSize[fresh], fresh.m_vel.y, world.Spawner.m_interval);
        }
        var full = Look(10);
        var weak = Look(1);
        Assert.True(weak.size < 0.7f * full.size);
        Assert.True(weak.rise < 0.5f * full.rise);
        Assert.True(weak.interval < 0.4f * full.interval);
    }

    [Theory]
    [InlineData(0.5f, true)]
    [InlineData(0.2f, false)]
    [InlineData(0f, false)]
    public void SpawnerIsBlockedOnlyWithinRequiredSpace(float space, bool blocked)
    {
        using var game = new Game($"[5 Smoke]\nRequired space = {space}\n");
        World world = game.World;
        // The floor is 0.1 thick, so its underside sits 0.3 above the spawner: inside 0.5, outside
        // 0.2 and 0.
        world.Piece("wood_floor", world.Spawner.transform.position + new Vector3(0f, 0.35f, 0f), new Vector3(2f, 0.1f, 2f));
        world.Run(5);
        Assert.Equal(blocked, world.Puffs.Count == 0);
    }

    [Fact]
    public void MaxAmountBoundsLivePuffs()
    {
        using var game = new Game("[8 Performance]\nMax amount = 20\n[2 Global]\nSpawn rate multiplier (Global) = 10\n");
        game.World.Run(15);
        // Spawning ten times faster would pass 20 quickly, so 15 s at the cap should hold about
        // 20. The range allows up to 27.
        Assert.InRange(game.World.Puffs.Count, 15, 27);
    }

    [Fact]
    public void SwitchedOffSmokeIsTheGames()
    {
        using var game = new Game("[1 General]\nEnabled = false\n");
        World world = game.World;
        world.Run(5);
        Assert.All(world.Puffs, p => Assert.Equal(1f, p.m_vel.y));
        Assert.Equal(1f, world.Spawner.m_interval);
        // Rise 1, interval 1 and the renderer's own ball size are the game's unchanged values.
        Assert.Equal(world.Renderer.m_smokeBallSize, world.NewestSize);
    }
}
