using System;
using System.IO;
using CitizenFX.Core;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the resource on the stand-in as FiveM joins it: the server script, then a client
// script for each player that joins; it presses the mapped key and advances the clock.
public class TackleTests
{
    const string Dict = "missmic2ig_11/";
    /// <summary>
    /// Collects every line Host.Log writes, so tests can assert on which runtime logged what and at
    /// what time.
    /// </summary>
    readonly StringWriter output = new StringWriter();

    public TackleTests()
    {
        // Reset must come first: Start registers the server script into Host.Server, which Reset
        // replaces.
        Host.Reset();
        Console.SetOut(output);
        Host.Start(typeof(Tackle_server.Server).Assembly);
    }

    static Player Join(float x, float y, float heading = 0, float speed = 0)
    {
        Player player = Host.Connect(new Vector3(x, y, 0), heading);
        player.Character.Speed = speed;
        Host.Start(typeof(KiloImmersiveTackle.Tackle).Assembly, player);
        return player;
    }

    static void Configure(string key, JToken value)
    {
        // Reads the current config.json (at first the one next to the test binaries), changes one
        // key and writes the copy to a fresh temp folder that ResourcePath then points at, so the
        // shipped file is never changed. Tests call it before Join, so the client script started
        // there reads the copy.
        JObject config = JObject.Parse(File.ReadAllText(Path.Combine(Host.ResourcePath, "config.json")));
        config[key] = value;
        Host.ResourcePath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Host.ResourcePath, "config.json"), config.ToString());
    }

    static void Tackle(Player tackler, int ms)
    {
        Host.PressKey(tackler, "h");
        Host.Advance(ms);
    }

    [Theory]
    [InlineData("g", "g")]
    [InlineData(null, "h")]
    public void StartMapsTheTackleCommandToTheConfiguredKey(string configured, string mapped)
    {
        // An empty temp folder makes LoadResourceFile return null, so the test expects the load
        // error to be logged and the tackle key to fall back to h.
        if (configured == null) Host.ResourcePath = Directory.CreateTempSubdirectory().FullName;
        else Configure("DefaultTackleKey", configured);
        Join(0, 0);
        Assert.Contains($"key {mapped} (keyboard) runs -KiloTackle", output.ToString());
        Assert.Equal(configured == null, output.ToString().Contains("Error Occured while loading config.json"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RunningTacklerTacklesAnAIPedAndLetsItGo(bool wasPersistent)
    {
        // The tackler runs at 5 m/s with heading 90, and the AI ped stands 1 m away on the x axis,
        // inside reach.
        Player player = Join(0, 0, 90, 5);
        Ped tackler = player.Character, ped = Host.AddPed(new Vector3(-1, 0, 0), 0);
        ped.IsPersistent = wasPersistent;
        Tackle(player, 300);
        Assert.Same(tackler, ped.AttachedTo);
        Assert.Equal(new Vector3(0, 0.2f, 0), ped.AttachOffset);
        Assert.Equal(180f, ped.AttachRotation.Z);
        Assert.Equal(270f, ped.Heading);
        Assert.Equal(Dict + "mic_2_ig_11_intro_p_one", ped.Animation);
        Assert.Equal(Dict + "mic_2_ig_11_intro_goon", tackler.Animation);
        Assert.Contains(ped, tackler.NoCollision);
        Assert.Contains(tackler, ped.NoCollision);
        Assert.True(ped.IsPersistent && ped.IsInvincible);

        // With the 300 ms already run, this brings the clock to 3700 ms after the key press, by
        // which point the tackle has ended and the ped's earlier persistence must be restored.
        Host.Advance(3400);
        Assert.Null(ped.AttachedTo);
        Assert.Equal(6000, ped.RagdollTime);
        Assert.Equal(Dict + "mic_2_ig_11_a_goon", tackler.Animation);
        Assert.Empty(tackler.NoCollision);
        Assert.Empty(ped.NoCollision);
        Assert.Equal(wasPersistent, ped.IsPersistent);
        Assert.False(ped.IsInvincible);
    }

    [Fact]
    public void TackleOfAPlayerIsRelayedToTheVictimsClientWhichKnocksTheWindOut()
    {
        // The bystander stands about 14 m away, so no tackle event may reach its client and its
        // stamina must stay at the default 100.
        Player tackler = Join(0, 0, 90, 5), victim = Join(-1, 0), bystander = Join(10, 10);
        Tackle(tackler, 300);
        Assert.Same(tackler.Character, victim.Character.AttachedTo);
        Assert.Contains($"client {victim.Handle}] ped {victim.Character.Handle} attached to ped {tackler.Character.Handle} at (0, 0.2, 0), rotation (0, 0, 180)", output.ToString());

        Host.Advance(3400);
        Assert.Equal(0.1f, victim.Stamina);
        Assert.Equal(6000, victim.Character.RagdollTime);
        Assert.Null(bystander.Character.AttachedTo);
        Assert.Equal(100f, bystander.Stamina);
        Assert.DoesNotContain($"client {bystander.Handle}] ped", output.ToString());
    }

    [Theory]
    [InlineData(3f, 1f, false, null)]
    [InlineData(5f, 2.3f, false, null)]
    [InlineData(5f, 1f, false, "EnableOnAI")]
    [InlineData(5f, 1f, true, "EnableOnPlayers")]
    public void NoTackleWhenWalkingOutOfReachOrDisabled(float speed, float distance, bool isPlayer, string disabled)
    {
        if (disabled != null) Configure(disabled, false);
        Player tackler = Join(0, 0, 0, speed);
        Ped ped = isPlayer ? Join(0, distance).Character : Host.AddPed(new Vector3(0, distance, 0), 0);
        Tackle(tackler, 300);
        Assert.Null(ped.AttachedTo);
        Assert.Null(ped.Animation);
    }

    [Fact]
    public void TheClosestFreeStandingPedInReachIsTackled()
    {
        Player tackler = Join(0, 0, 0, 5);
        // The dead, cuffed and in-vehicle peds are nearer than the 1.2 m ped but must be skipped,
        // and the 1.5 m ped is free but farther away, so only the last ped added qualifies.
        Ped dead = Host.AddPed(new Vector3(0, 0.5f, 0), 0), cuffed = Host.AddPed(new Vector3(0, 0.6f, 0), 0),
            inVehicle = Host.AddPed(new Vector3(0, 0.7f, 0), 0), farther = Host.AddPed(new Vector3(0, 1.5f, 0), 0),
            closest = Host.AddPed(new Vector3(0, 1.2f, 0), 0);
        dead.IsDead = cuffed.IsCuffed = inVehicle.InVehicle = true;
        Tackle(tackler, 300);
        Assert.Same(tackler.Character, closest.AttachedTo);
        Assert.All(new[] { dead, cuffed, inVehicle, farther }, ped => Assert.Null(ped.AttachedTo));
    }
}
