/*
 * Starts the setup without /S, so its window opens on the X server that xvfb-run provides. Tests
 * drive the window by sending Escape through xdotool. They check that an auto install closes
 * itself with 0, that Escape before any run exits 1 with nothing installed, and that a failure
 * stays on screen until closed and then returns its code.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PdfCentral.Setup.Tests;

/// <summary>The setup window under the X server of the test command (xvfb-run).</summary>
public class WindowTests
{
    [Fact]
    public void AutoInstallInstallsAndClosesItself()
    {
        using var box = new Sandbox();

        // The window appears, runs by itself and closes on success. /NOLAUNCH keeps the reader
        // from being started.
        Assert.Equal(0, box.Run("/AUTOINSTALL", "/NOLAUNCH"));

        Assert.True(File.Exists(Path.Combine(box.UserDir, "PdfCentral.exe")));
        Assert.Equal(box.UserDir, box.Value("CurrentUser", Sandbox.Uninstall, "InstallLocation"));
    }

    [Fact]
    public void CancelBeforeInstallingExits1()
    {
        using var box = new Sandbox();
        using var setup = box.Start(false, box.Setup);

        // With no run in progress Escape closes the window, leaving ExitCode at 1.
        PressEscape();

        Assert.True(setup.WaitForExit(60000));
        Assert.Equal(1, setup.ExitCode);
        Assert.False(Directory.Exists(box.UserDir));
    }

    [Fact]
    public void AnErrorStaysShownAndGivesItsExitCode()
    {
        using var box = new Sandbox();
        string log = Path.Combine(box.Root, "tmp", "window.log");

        // Started as the elevated copy, without rights: no second relaunch, Install's own code 4.
        using var setup = box.Start(true, box.Setup, "/ALLUSERS", "/AUTOINSTALL", "/LOG=" + log);
        // Polls up to 600 × 100 ms, about 60 seconds, for the failure line Run writes to the log.
        for (int i = 0; i < 600 && !(File.Exists(log) && File.ReadAllText(log).Contains("FAILED (4)")); i++)
            Thread.Sleep(100);
        // A failed auto install must leave the window open.
        Assert.False(setup.HasExited);
        PressEscape();

        Assert.True(setup.WaitForExit(60000));
        Assert.Equal(4, setup.ExitCode);
        Assert.DoesNotContain("Elevated copy", File.ReadAllText(log));
    }

    /// <summary>Escape on the setup window: its Cancel/Close button.</summary>
    private static void PressEscape() => Process.Start("xdotool",
        "search --sync --onlyvisible --name \"^PDF Central Setup\" windowfocus --sync key Escape")!.WaitForExit();
}
