/*
 * Runs the built host as a separate dotnet process, writes a script of commands to its standard
 * input and asserts on the lines it prints, covering the mod's menu, saved settings, cracks from
 * live and replayed shots, wall blocking, pooled projectiles across a scene load and the vignette.
 * Each run gets a fresh temporary working directory unless one is passed, so saved preferences
 * carry over only where a test reuses a directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests;

// Each test drives the built stand-in host with a script, in a fresh working directory, as a user would.
public class JobTests
{
    private const string Head = "head 0 1.6 0\n";
    // Passes 0.3 m from the head at 10 m/s, inside the default radius for a dozen frames.
    private const string NearShot = "shot 0.3 1.6 -2 0 0 10\nwait 1.1\n";
    // Crosses the head in one 1/90 s frame, its second.
    private const string FastShot = "shot 0.3 1.6 -5 0 0 300\nwait 0.02\n";
    private const string Crack = "Play \"Snap! Audio\"";

    /// <summary>
    /// Closing standard input ends the host's read loop so it exits. Reading all output before
    /// WaitForExit keeps a full pipe from stalling the child. The exit-code check fails the test on
    /// any exception the host does not catch.
    /// </summary>
    private static string Run(string script, string directory = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
        {
            WorkingDirectory = directory ?? Directory.CreateTempSubdirectory().FullName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var host = Process.Start(start);
        host.StandardInput.Write(script);
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Equal(0, host.ExitCode);
        return output;
    }

    /// <summary>
    /// Counts matching lines, not occurrences, so a line holding the text twice counts once.
    /// </summary>
    private static int Count(string output, string text) => output.Split('\n').Count(line => line.Contains(text));

    [Fact]
    public void StartLoadsTheModAndItsMenu()
    {
        var output = Run("menu\n");
        Assert.Contains("Loading Near Miss Crack 1.0.0.", output);
        Assert.Contains("[Near Miss Crack] Ready.", output);
        // Trimming and splitting from the Snap! heading leaves the heading plus nine element
        // lines; any page printed after Snap! would add to the count.
        Assert.Equal(9, output[output.IndexOf("Page Snap!")..].Trim().Split('\n').Length - 1);
    }

    [Fact]
    public void SettingsAreSavedAndReadBackAtTheNextStart()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Check Walls is a two-word name: the host joins every word but the last as the element
        // name.
        Run("set Volume 0.5\nset Check Walls false\n", directory);
        Assert.Contains("Volume = 0.5", File.ReadAllText(Path.Combine(directory, "UserData/MelonPreferences.cfg")));
        var menu = Run("menu\n", directory);
        Assert.Contains("Volume = 0.5", menu);
        Assert.Contains("Check Walls = False", menu);
    }

    [Fact]
    public void ANearShotCracksOnceAtItsPassPointAndShotsOutsideTheRadiusAwayOrWhileOffStaySilent()
    {
        var output = Run(Head + NearShot + "shot 0.9 1.6 -2 0 0 10\nshot 0.3 1.6 0.1 0 0 10\nwait 1.1\n" +
            "set Enabled false\n" + NearShot + "set Enabled true\nset Volume 0\n" + NearShot);
        // Of the five shots only the first near one may play. The 0.9 m shot lies outside the
        // radius, the one starting at z 0.1 flies away from the head, one is fired while disabled
        // and the last at volume 0.
        Assert.Equal(1, Count(output, "Play"));
        Assert.Contains($"{Crack}: clip Crack (0.10 s) at (0.30, 1.60, -0.67), volume 0.80", output);
    }

    [Fact]
    public void AWallBetweenShotAndHeadBlocksTheCrackUnlessCheckWallsIsOff()
    {
        var output = Run(Head + "wall Crate 0 1.6 -1 2 2 0.2\n" + FastShot + "press Test Sound\n" +
            "set Check Walls false\n" + FastShot);
        // Splitting at the Test Sound log line puts only the walled shot in the first part and the
        // unchecked shot, plus the counters, in the second.
        var (blocked, unchecked_) = (output[..output.IndexOf("Test Sound.")], output[output.IndexOf("Test Sound.")..]);
        Assert.Equal(0, Count(blocked, Crack));
        Assert.Contains("blocked: 1 (Crate)", unchecked_);
        Assert.Equal(1, Count(unchecked_, "played for projectile at 0.30 m."));
    }

    [Fact]
    public void PooledProjectilesCrackAgainAndTheVignetteIsBuiltAnewAfterASceneLoad()
    {
        var output = Run(Head + NearShot + NearShot + "look\nscene Next\nlook\n" + NearShot + "look\n");
        Assert.Equal(3, Count(output, Crack));
        // Each NearShot waits 1.1 s, so the projectile is back in the pool before the next; all
        // three looks print that one object.
        Assert.Equal(3, Count(output, "Projectile ("));
        // The first look sees the vignette, the scene load clears it, the second look sees none
        // and the third sees the one rebuilt by the next crack: two lines.
        Assert.Equal(2, Count(output, "NearMissCrack Vignette Image"));
    }

    [Fact]
    public void ReplayedPistolsWizzRiflesCrackAndShotsAwayOrBehindAWallStaySilent()
    {
        var output = Run(Head + "replay Pistol 0 1.6 -10 0 0 1\nreplay Rifle 0 1.6 -10 0 0 1\n" +
            "replay Away 0 1.6 -10 0 0 -1\nwall Wall 0 1.6 -5 2 2 0.2\nreplay Blocked 0 1.6 -10 0 0 1\n");
        // The pistol's sound plays at the head, (0, 1.6, 0). The single Snap! Audio crack is the
        // rifle's, since Away points from the head and Blocked is behind the wall at z -5.
        Assert.Equal(1, Count(output, "Play \"Snap! Pistol Wizz\": clip Crack (0.10 s) at (0.00, 1.60, 0.00)"));
        Assert.Equal(1, Count(output, Crack));
    }

    [Fact]
    public void ACrackShowsTheVignetteAtItsStrengthWhichFadesOutUnlessItIsOff()
    {
        var output = Run(Head + "set Vignette Strength 0.5\n" + FastShot + "look\nwait 0.25\nlook\n");
        Assert.Contains("alpha 0.50;", output);
        // Searching only after the 0.50 line makes sure the fully faded vignette is seen after the
        // crack, not before it.
        Assert.Contains("alpha 0.00;", output[output.IndexOf("alpha 0.50;")..]);
        output = Run(Head + "set Suppression Vignette false\n" + FastShot + "look\n");
        Assert.Equal(1, Count(output, Crack));
        // With the vignette off, no object with Vignette in its name is ever printed by look.
        Assert.DoesNotContain("Vignette", output);
    }

    [Fact]
    public void TestSoundLogsTheCountersAndCracksToTheHeadsRightOnlyWithAPlayer()
    {
        var output = Run("press Test Sound\n" + Head + "press Test Sound\n");
        // Both presses log zero counters; only the second, with a head at x 0, plays, 0.5 m to its
        // right at x 0.50.
        Assert.Equal(2, Count(output, "Test Sound. Projectiles seen: 0. Cracks played: 0."));
        Assert.Equal(1, Count(output, Crack));
        Assert.Contains($"{Crack}: clip Crack (0.10 s) at (0.50, 1.60, 0.00)", output);
    }

    [Fact]
    public void WallsBeyondTheShotsPathToThePassPointDoNotBlock()
    {
        var output = Run(Head + "wall Behind 0 1.6 1 2 2 0.2\n" + FastShot +
            "wall Near 0 1.6 -0.4 2 2 0.1\nreplay Rifle 0 1.6 -10 0 0 1\n");
        // Both the wall at z 1, behind the head, and the one at z -0.4 leave the sound alone: one
        // crack each for the live shot and the rifle replay.
        Assert.Equal(2, Count(output, Crack));
    }

    [Fact]
    public void TheVignetteLeavesTheCentreClearAndDarkensTheSidesAndCorners()
    {
        var output = Run(Head + "press Test Vignette\nlook\n");
        // With the vignette at 0.65, the centre pixel's alpha is 0 and the side and corner pixels
        // are 1.
        Assert.Contains("alpha 0.65; dark at centre 0.00, side 0.65, corner 0.65", output);
    }
}
