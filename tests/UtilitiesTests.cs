/*
 * Checks that the debug log helpers write each category with its numeric tag to standard error,
 * and that the event log writer picks Error, Warning or Information from the top four bits of the
 * event ID.
 */
using System;
using System.IO;
using AlmeZo.PortalProtect.Utilities;
using Xunit;

public class UtilitiesTests
{
    [Fact]
    public void DebugLogWritesEachCategoryThroughTheNativeLibrary()
    {
        string log = Stderr.Capture(() =>
        {
            utilDebug.LogMsg("message", "here");
            utilDebug.LogFuncCallIn("in", "here");
            utilDebug.LogFuncCallOut("out", "here");
            utilDebug.LogOpFail("failed", "here");
            utilDebug.LogException(new InvalidOperationException("bad state"), "here");
        });
        // Each line is a bracketed eight-digit category tag, the source name, a zero in
        // parentheses, then the message.
        Assert.Contains("[00000102] here(0): message\n", log);
        Assert.Contains("[00000110] here(0): in\n", log);
        Assert.Contains("[00000111] here(0): out\n", log);
        Assert.Contains("[00001003] here(0): failed\n", log);
        // Only the prefix is matched, since the stack trace text varies.
        Assert.Contains("[00001001] here(0): Exception caught and ignored: bad state, StackTrace: ", log);
    }

    [Fact]
    public void EventLogTypeFollowsTheIdsTopNibble()
    {
        string path = Path.GetTempFileName();
        // EVENTLOG sends entries to a temp file as tab-separated lines; it is cleared afterwards.
        Environment.SetEnvironmentVariable("EVENTLOG", path);
        utilEventLog log = new utilEventLog("PortalProtect");
        log.WriteEventLog(utilEventLog.EVTID_TRANSPORT_HOOK_LOAD_FAIL, "load");
        log.WriteEventLog(utilEventLog.EVTID_TRANSPORT_HOOK_DISABLED, "disabled");
        log.WriteEventLog(0x4FFF3007, "started");
        // A second Dispose must not throw, and the write after it adds no line.
        log.Dispose();
        log.Dispose();
        log.WriteEventLog(0x4FFF3008, "after dispose");
        Environment.SetEnvironmentVariable("EVENTLOG", null);

        Assert.Equal(new[] {
            "PortalProtect\tError\t0xCFFF3001\tload",
            "PortalProtect\tWarning\t0x8FFF3006\tdisabled",
            "PortalProtect\tInformation\t0x4FFF3007\tstarted" }, File.ReadAllLines(path));
    }
}
