/*
 * Checks how SOLNOTECDebugSwitch decides whether debug logging is on: from a flag file named after
 * the test assembly in the debug folder, from an alsoOn callback, or from the atStart constructor
 * argument. Each test starts with the flag file gone, and a polling helper waits for the switch to
 * notice file changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

public class DebugSwitchTests
{
    private static readonly string Flag = Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC.Tests");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test begins with the folders in place
    /// and the switch off.
    /// </summary>
    public DebugSwitchTests()
    {
        SOLNOTECLicenseFiles.ensureDirs();
        File.Delete(Flag);
    }

    /// <summary>
    /// Polls up to 50 times at 100 ms, so about five seconds, then gives the condition one last
    /// check as the result.
    /// </summary>
    private static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    [Fact]
    public void The_assembly_flag_file_turns_the_debug_log_on_and_off()
    {
        var changes = new List<bool>();
        using var debug = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", false) { onChanged = changes.Add };
        debug.Start();
        Assert.False(debug.IsOn);
        Assert.Equal("1.4.2", debug.driverVersion);

        File.WriteAllText(Flag, "");
        Assert.True(WaitFor(() => debug.IsOn));
        // The Guid makes the line unique, so text left in the log by an earlier run cannot satisfy
        // Contains.
        string line = "line " + Guid.NewGuid();
        debug.Log(line);
        Assert.Contains(line, File.ReadAllText(SOLNOTECLogger.cFile));

        File.Delete(Flag);
        Assert.True(WaitFor(() => !debug.IsOn));
        Assert.Equal(new[] { true, false }, changes);
    }

    [Fact]
    public void AlsoOn_and_atStart_turn_it_on_and_an_alsoOn_that_throws_counts_as_off()
    {
        using var external = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", false) { alsoOn = () => true };
        external.Start();
        Assert.True(external.IsOn);

        Exception error = null;
        using var failing = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", false)
        {
            alsoOn = () => throw new InvalidOperationException("no"), onException = (text, ex) => error = ex,
        };
        failing.Start();
        Assert.False(failing.IsOn);
        Assert.IsType<InvalidOperationException>(error);

        using var atStart = new SOLNOTECDebugSwitch(typeof(DebugSwitchTests).Assembly, "test", true);
        atStart.Start();
        Assert.True(atStart.IsOn);
    }
}
