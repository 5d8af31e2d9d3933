/*
 * Runs the built setup in a fresh Sandbox with /S and other switches as a user would. Each test
 * checks the exit code, then reads the files, shortcut and Mono registry files to see what the
 * setup left behind. The cases cover which install is targeted, what switches turn off, how an
 * earlier PDF default and 1.x copies are treated, and how a failure is reported.
 */
using System.IO;
using Xunit;

namespace PdfCentral.Setup.Tests;

/// <summary>The silent switches, each run as a user runs them.</summary>
public class SilentTests
{
    /// <summary>
    /// Under the CurrentUser hive this prefix gives the per-user file-type keys.
    /// </summary>
    private const string Classes = @"Software\Classes\";

    [Fact]
    public void InstallWritesFilesEntryShortcutAndPdfKeys()
    {
        using var box = new Sandbox();

        // /S alone installs for the current user into UserDir with every option on.
        Assert.Equal(0, box.Run("/S"));

        Assert.True(File.Exists(Path.Combine(box.UserDir, "PdfCentral.exe")));
        Assert.True(File.Exists(Path.Combine(box.UserDir, "PdfCentral.Setup.exe")));
        Assert.Equal(box.UserDir, box.Value("CurrentUser", Sandbox.Uninstall, "InstallLocation"));
        // The uninstall entry points at the copy of the setup placed in the install folder.
        Assert.Equal("\"" + Path.Combine(box.UserDir, "PdfCentral.Setup.exe") + "\" /UNINSTALL",
            box.Value("CurrentUser", Sandbox.Uninstall, "UninstallString"));
        Assert.Equal("2.0.0", box.Value("CurrentUser", Sandbox.Uninstall, "DisplayVersion"));
        Assert.Contains("PdfCentral.exe", File.ReadAllText(box.Shortcut));
        Assert.Equal("PDFCentral.Document", box.Value("CurrentUser", Classes + ".pdf"));
        Assert.Equal("\"" + Path.Combine(box.UserDir, "PdfCentral.exe") + "\" \"%1\"",
            box.Value("CurrentUser", Classes + @"PDFCentral.Document\shell\open\command"));
        // Without /LOG the log goes to the default file in the sandbox temp folder.
        Assert.Contains("Exit code 0", File.ReadAllText(box.DefaultLog));
    }

    [Fact]
    public void InstallForEveryoneTakesTheFolderAndLeavesWhatIsSwitchedOff()
    {
        using var box = new Sandbox();
        string dir = Path.Combine(box.Root, "My Apps", "Reader");

        // The folder contains a space. /NODESKTOP and /NOASSOC turn off the shortcut and the
        // file-type keys.
        Assert.Equal(0, box.Run("/S", "/ALLUSERS", "/DIR=" + dir, "/NODESKTOP", "/NOASSOC"));

        Assert.True(File.Exists(Path.Combine(dir, "PdfCentral.exe")));
        Assert.Equal(dir, box.Value("LocalMachine", Sandbox.Uninstall, "InstallLocation"));
        Assert.Null(box.Value("CurrentUser", Sandbox.Uninstall, "InstallLocation"));
        // With /NOASSOC no document class key is written in the machine hive.
        Assert.False(Directory.Exists(box.KeyDir("LocalMachine", Classes + "PDFCentral.Document")));
        Assert.False(File.Exists(box.Shortcut));
    }

    [Fact]
    public void UninstallFromTheInstalledCopyRemovesItAndRestoresTheEarlierDefault()
    {
        using var box = new Sandbox();
        // An earlier per-user default that the uninstall should put back.
        box.SetValue("CurrentUser", Classes + ".pdf", "", "Other.Document");
        Directory.CreateDirectory(box.DataDir);
        Assert.Equal(0, box.Run("/S"));
        // A repair must not save PDF Central itself as the default to restore.
        Assert.Equal(0, box.Run("/S", "/REPAIR"));
        // After the repair .pdf still points at PDF Central, and the uninstall below must still
        // restore Other.Document.
        Assert.Equal("PDFCentral.Document", box.Value("CurrentUser", Classes + ".pdf"));

        // Run from the installed copy, as its UninstallString runs it.
        Assert.Equal(0, box.Run(false, Path.Combine(box.UserDir, "PdfCentral.Setup.exe"), "/S", "/UNINSTALL"));

        Assert.False(Directory.Exists(box.UserDir));
        Assert.False(File.Exists(box.Shortcut));
        Assert.False(Directory.Exists(box.KeyDir("CurrentUser", Sandbox.Uninstall)));
        Assert.False(Directory.Exists(box.KeyDir("CurrentUser", Classes + "PDFCentral.Document")));
        Assert.Equal("Other.Document", box.Value("CurrentUser", Classes + ".pdf"));
        // The reader's data folder survives the uninstall.
        Assert.True(Directory.Exists(box.DataDir));
    }

    [Fact]
    public void AnotherReaderThatIsDefaultKeepsTheDefault()
    {
        using var box = new Sandbox();
        // Another reader is the machine-wide default. The setup then writes no per-user .pdf
        // default and saves no previous default, but still registers under OpenWithProgids.
        box.SetValue("ClassesRoot", ".pdf", "", "Other.Document");
        box.SetValue("ClassesRoot", "Other.Document", "", "PDF");

        Assert.Equal(0, box.Run("/S"));

        Assert.Null(box.Value("CurrentUser", Classes + ".pdf"));
        Assert.Null(box.Value("CurrentUser", @"Software\PDF Central", "PreviousPdfDefault"));
        Assert.True(Directory.Exists(box.KeyDir("CurrentUser", Classes + @".pdf\OpenWithProgids")));
    }

    [Fact]
    public void RepairRestoresFilesAndReinstallStartsClean()
    {
        using var box = new Sandbox();
        Assert.Equal(0, box.Run("/S"));
        string reader = Path.Combine(box.UserDir, "PdfCentral.exe");
        // Deleting the reader shows whether /REPAIR puts files back.
        File.Delete(reader);

        Assert.Equal(0, box.Run("/S", "/REPAIR"));
        Assert.True(File.Exists(reader));

        string stray = Path.Combine(box.UserDir, "stray.txt");
        File.WriteAllText(stray, "left over");
        // A file the setup never wrote must be gone after /REINSTALL, while the install location
        // stays the same.
        Assert.Equal(0, box.Run("/S", "/REINSTALL"));
        Assert.False(File.Exists(stray));
        Assert.True(File.Exists(reader));
        Assert.Equal(box.UserDir, box.Value("CurrentUser", Sandbox.Uninstall, "InstallLocation"));
    }

    [Fact]
    public void InstallOverA1xCopyRemovesItAndKeepsItsData()
    {
        using var box = new Sandbox();
        // A 1.x copy registered for this user, with a settings file in the data folder.
        string old = box.AddLegacyCopy("CurrentUser");

        Assert.Equal(0, box.Run("/S"));

        Assert.False(Directory.Exists(old));
        Assert.False(Directory.Exists(box.KeyDir("CurrentUser", Sandbox.Uninstall + "_is1")));
        Assert.True(File.Exists(Path.Combine(box.DataDir, "settings.ini")));
        Assert.True(File.Exists(Path.Combine(box.UserDir, "PdfCentral.exe")));
    }

    [Fact]
    public void WithoutRightsForEveryoneOnlyThisUsers1xCopyGoes()
    {
        using var box = new Sandbox();
        // As nobody, an all-users install fails with code 4 and writes nothing to program files.
        Assert.Equal(4, box.Run(true, box.Setup, "/S", "/ALLUSERS"));
        Assert.False(Directory.Exists(Path.Combine(box.ProgramFiles, "PDF Central")));

        // A real all-users install, then a 1.x copy registered for this user.
        Assert.Equal(0, box.Run("/S", "/ALLUSERS"));
        string old = box.AddLegacyCopy("CurrentUser");

        // As nobody with no scope asked for, the run succeeds. The asserts show this user's 1.x
        // copy, its data folder and its entry gone, while the all-users install stays.
        Assert.Equal(0, box.Run(true, box.Setup, "/S"));

        Assert.False(Directory.Exists(old));
        Assert.False(Directory.Exists(box.DataDir));
        Assert.False(Directory.Exists(box.KeyDir("CurrentUser", Sandbox.Uninstall + "_is1")));
        Assert.True(File.Exists(Path.Combine(box.ProgramFiles, "PDF Central", "PdfCentral.exe")));
    }

    [Fact]
    public void AFailureExits1AndTheNamedLogSaysWhy()
    {
        using var box = new Sandbox();
        string file = Path.Combine(box.Root, "a-file");
        File.WriteAllText(file, "");
        string log = Path.Combine(box.Root, "setup.log");

        // The folder would sit under a regular file, so creating it fails with an IOException and
        // the exit code is 1.
        Assert.Equal(1, box.Run("/S", "/DIR=" + Path.Combine(file, "PDF Central"), "/LOG=" + log));

        Assert.Contains("FAILED: IOException", File.ReadAllText(log));
        // With /LOG given, nothing is written to the default log.
        Assert.False(File.Exists(box.DefaultLog));
    }
}
