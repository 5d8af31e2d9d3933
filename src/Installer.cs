using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace PdfCentral.Setup;

/// <summary>
/// The work of the setup program: where PDF Central goes, and installing, repairing and
/// uninstalling it. The setup window and the silent switches both run these routines.
/// </summary>
internal static class Installer
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + FileAssociations.RegisteredName;
    /// <summary>The entry the Inno-built 1.x setup wrote.</summary>
    private const string LegacyUninstallKey = UninstallKey + "_is1";
    private const string ReaderExe = "PdfCentral.exe";
    /// <summary>The reader's files are embedded in this executable under this prefix.</summary>
    private const string PayloadPrefix = "Payload/";

    public static string Version { get; } = typeof(Installer).Assembly.GetName().Version.ToString(3);

    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>This setup's executable. From .NET 6 on, Location names the managed DLL, or is empty
    /// in a single-file build, so the process path is taken there.</summary>
#if NET6_0_OR_GREATER
    internal static string SetupExe => Environment.ProcessPath;
#else
    internal static string SetupExe => Assembly.GetExecutingAssembly().Location;
#endif

    /// <summary>The reader's own settings, kept by uninstall unless the user asks otherwise.</summary>
    private static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FileAssociations.RegisteredName);

    public static (InstallScope Scope, string Dir)? ExistingInstall() => FindEntry(UninstallKey);

    public static (InstallScope Scope, string Dir)? LegacyInnoInstall() => FindEntry(LegacyUninstallKey);

    /// <summary>The install whose folder holds this running setup: the copy its uninstall entry starts.</summary>
    public static (InstallScope Scope, string Dir)? RunningInstall() => FindEntry(UninstallKey, Path.GetDirectoryName(SetupExe));

    /// <summary>
    /// The InstallLocation of an uninstall entry, current user first, without a trailing separator;
    /// with <paramref name="onlyDir"/>, only an entry for that folder.
    /// </summary>
    private static (InstallScope Scope, string Dir)? FindEntry(string keyPath, string? onlyDir = null)
    {
        foreach (var scope in new[] { InstallScope.CurrentUser, InstallScope.AllUsers })
        {
            using var root = FileAssociations.Root(scope);
            using var key = root.OpenSubKey(keyPath);
            string dir = (key?.GetValue("InstallLocation") as string ?? "").TrimEnd('\\', '/');
            if (dir.Length > 0 && (onlyDir == null || SamePath(dir, onlyDir)))
                return (scope, dir);
        }
        return null;
    }

    public static (InstallScope Scope, string Dir) ResolveTarget(InstallScope scope, bool scopeExplicit, string? dir,
        (InstallScope Scope, string Dir)? running, (InstallScope Scope, string Dir)? existing, (InstallScope Scope, string Dir)? legacy)
    {
        if (!string.IsNullOrWhiteSpace(dir))
            return (scope, dir!);
        if (!scopeExplicit && running is { } current)
            return current;
        if (existing is { } installed && (!scopeExplicit || installed.Scope == scope))
            return installed;
        if (!scopeExplicit && legacy is { } old)
            scope = old.Scope;
        string parent = scope == InstallScope.AllUsers
            // Mono answers an empty path for ProgramFiles; 64-bit Windows sets ProgramW6432 also for a 32-bit process.
            ? Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        return (scope, Path.Combine(parent, FileAssociations.RegisteredName));
    }

    /// <summary>Closes the reader started from <paramref name="dir"/>: its window first, then the process.</summary>
    public static void CloseRunningApp(string dir)
    {
        string exe = Path.Combine(dir, ReaderExe);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ReaderExe)))
        {
            using (process)
            {
                try
                {
                    if (!SamePath(process.MainModule.FileName, exe))
                        continue;
                    Log.Write("Closing " + exe + " (process " + process.Id + ")");
                    if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is NotSupportedException)
                {
                    // Another user's process, or one that has just ended.
                }
            }
        }
    }

    /// <summary>Install, repair, and the second half of a reinstall.</summary>
    public static void Install(Options options, IProgressSink sink, CancellationToken token)
    {
        RequireRights(options);
        string dir = options.InstallDir;
        string exe = Path.Combine(dir, ReaderExe);

        sink.Status("Closing PDF Central");
        CloseRunningApp(dir);
        if (LegacyInnoInstall() is { } legacy)
            CloseRunningApp(legacy.Dir);
        RemoveLegacyInnoInstall(sink, removeCentralData: false);

        var assembly = typeof(Installer).Assembly;
        string[] files = assembly.GetManifestResourceNames().Where(n => n.StartsWith(PayloadPrefix, StringComparison.Ordinal)).ToArray();
        Directory.CreateDirectory(dir);
        for (int i = 0; i < files.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            string name = files[i].Substring(PayloadPrefix.Length);
            sink.Status("Copying " + name);
            using (var from = assembly.GetManifestResourceStream(files[i]))
            using (var to = File.Create(Path.Combine(dir, name)))
                from!.CopyTo(to);
            sink.Percent((i + 1) * 80 / files.Length);
        }

        // The uninstall entry starts this copy of the setup.
        string setup = Path.Combine(dir, Path.GetFileName(SetupExe));
        if (!SamePath(SetupExe, setup))
            File.Copy(SetupExe, setup, overwrite: true);

        using (var root = FileAssociations.Root(options.Scope))
        using (var entry = root.CreateSubKey(UninstallKey))
        {
            entry!.SetValue("DisplayName", FileAssociations.RegisteredName);
            entry.SetValue("DisplayVersion", Version);
            entry.SetValue("Publisher", "ValsaVan");
            entry.SetValue("InstallLocation", dir);
            entry.SetValue("UninstallString", "\"" + setup + "\" /UNINSTALL");
        }
        sink.Percent(85);

        if (options.DesktopShortcut && ShortcutPath(options.Scope) is { } shortcut)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            File.WriteAllText(shortcut,
                "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        }

        if (options.RegisterFileTypes)
        {
            FileAssociations.Register(options.Scope, dir);
            if (options.MakeDefault && !FileAssociations.IsDefaultHandler(dir))
            {
                sink.Status("PDF files still open with " + (FileAssociations.CurrentHandlerName() ?? "another program") +
                            "; choose PDF Central in Default apps");
                if (!options.Silent)
                    FileAssociations.OpenDefaultAppsSettings(options.Scope);
            }
        }
        sink.Percent(100);

        if (options.LaunchWhenDone)
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false })?.Dispose();
        sink.Status("PDF Central " + Version + " is installed in " + dir);
    }

    public static void Uninstall(Options options, IProgressSink sink)
    {
        RequireRights(options);
        string dir = options.InstallDir;

        sink.Status("Closing PDF Central");
        CloseRunningApp(dir);
        FileAssociations.Unregister(options.Scope);
        if (ShortcutPath(options.Scope) is { } shortcut)
            DeleteFile(shortcut);
        using (var root = FileAssociations.Root(options.Scope))
            root.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        sink.Status("Removing " + dir);
        DeleteFolder(dir);

        if (sink.Ask("PDF Central has been removed.\nDo you want to remove your settings too?", silentAnswer: false))
            DeleteFolder(DataDir);
        sink.Percent(100);
        sink.Status("PDF Central is uninstalled");
    }

    /// <summary>Removes a 1.x copy. True when there is none, or when all of it went.</summary>
    public static bool RemoveLegacyInnoInstall(IProgressSink sink, bool removeCentralData)
    {
        if (LegacyInnoInstall() is not { } legacy)
            return true;

        sink.Status("Removing PDF Central 1.x from " + legacy.Dir);
        bool removed = DeleteFolder(legacy.Dir);
        try
        {
            using var root = FileAssociations.Root(legacy.Scope);
            root.DeleteSubKeyTree(LegacyUninstallKey, throwOnMissingSubKey: false);
        }
        catch (Exception ex)
        {
            Log.Write("Could not remove the 1.x uninstall entry", ex);
            removed = false;
        }
        if (removeCentralData)
            removed &= DeleteFolder(DataDir);
        if (!removed)
            Log.Write("PDF Central 1.x was not removed completely");
        return removed;
    }

    private static void RequireRights(Options options)
    {
        if (options.Scope == InstallScope.AllUsers && !IsElevated)
            throw new SetupException(4, "Installing PDF Central for everyone needs administrator rights.");
    }

    /// <summary>The desktop shortcut of the scope; null where there is no such desktop (Mono has no all-users one).</summary>
    private static string? ShortcutPath(InstallScope scope)
    {
        string desktop = Environment.GetFolderPath(scope == InstallScope.AllUsers
            ? Environment.SpecialFolder.CommonDesktopDirectory
            : Environment.SpecialFolder.DesktopDirectory);
        return desktop.Length == 0 ? null : Path.Combine(desktop, FileAssociations.RegisteredName + ".url");
    }

    private static bool SamePath(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Deletes what it can of a folder; a file in use stays and is logged. True when all of it went.</summary>
    private static bool DeleteFolder(string dir)
    {
        if (!Directory.Exists(dir))
            return true;
        bool removed = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Aggregate(true, (all, file) => DeleteFile(file) && all);
        try
        {
            Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Log.Write("Could not remove " + dir, ex);
            removed = false;
        }
        return removed;
    }

    private static bool DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Log.Write("Left " + path, ex);
            return false;
        }
    }
}
