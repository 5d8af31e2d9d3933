/*
 * Each instance is a fresh directory under the temp folder. It holds a scratch home, machine
 * registry, program files, temp directory and a copy of the built setup. Start points the child
 * process's environment at these, so the setup reads and writes only inside the sandbox. Mono
 * keeps its registry as files there, so tests read and seed keys through KeyDir, Value and
 * SetValue. Dispose deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Xunit;

namespace PdfCentral.Setup.Tests;

/// <summary>
/// A scratch HOME, machine registry (MONO_REGISTRY_PATH), ProgramW6432 and TMPDIR, and a copy of
/// the built setup that is started the way a user starts it: <c>mono PdfCentral.Setup.exe …</c>.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// The same key with an "_is1" suffix is where AddLegacyCopy registers a 1.x copy.
    /// </summary>
    public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PDF Central";

    /// <summary>
    /// A new Guid per instance keeps tests that run in parallel from sharing files.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "pdfcentral-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Root, "home");
    public string Setup => Path.Combine(Root, "PdfCentral.Setup.exe");
    public string ProgramFiles => Path.Combine(Root, "programs");
    public string UserDir => Path.Combine(Home, ".local", "share", "Programs", "PDF Central");
    public string DataDir => Path.Combine(Home, ".config", "PDF Central");
    public string Shortcut => Path.Combine(Home, "Desktop", "PDF Central.url");
    /// <summary>
    /// Under the sandbox because Start redirects TMPDIR there.
    /// </summary>
    public string DefaultLog => Path.Combine(Root, "tmp", "PDFCentral-Setup.log");

    public Sandbox()
    {
        foreach (string dir in new[] { "home", "machine", "programs", "tmp" })
            Directory.CreateDirectory(Path.Combine(Root, dir));
        // Taken from the test output folder, so the test build must place the setup there.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PdfCentral.Setup.exe"), Setup);
    }

    public int Run(params string[] args) => Run(false, Setup, args);

    public int Run(bool asNobody, string exe, params string[] args)
    {
        using var process = Start(asNobody, exe, args);
        // Two minutes. The assert fails instead of letting a hung setup stall the run.
        Assert.True(process.WaitForExit(120000), "the setup did not finish");
        return process.ExitCode;
    }

    /// <summary>Starts the setup; <paramref name="asNobody"/> runs it without administrator rights.</summary>
    public Process Start(bool asNobody, string exe, params string[] args)
    {
        if (asNobody)
            Process.Start("chmod", "-R a+rwX " + Root).WaitForExit();
        // Each argument is wrapped in quotes so paths with spaces survive, for example /DIR=…/My
        // Apps/Reader.
        string command = "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""));
        var start = new ProcessStartInfo(asNobody ? "setpriv" : "mono",
            asNobody ? "--reuid=nobody --regid=nogroup --clear-groups mono " + command : command) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "machine");
        start.EnvironmentVariables["ProgramW6432"] = ProgramFiles;
        start.EnvironmentVariables["TMPDIR"] = Path.Combine(Root, "tmp");
        // Removed so the setup's folders follow HOME, where UserDir and DataDir expect them.
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(start)!;
    }

    /// <summary>Mono keeps a registry key as a folder, its name lower-cased, with its values in values.xml.</summary>
    public string KeyDir(string hive, string key) => Path.Combine(
        hive == "CurrentUser" ? Path.Combine(Home, ".mono", "registry") : Path.Combine(Root, "machine"),
        hive, key.ToLowerInvariant().Replace('\\', '/'));

    public string? Value(string hive, string key, string name = "")
    {
        string file = Path.Combine(KeyDir(hive, key), "values.xml");
        // The default empty name reads the key's default value. Null means either no values.xml or
        // no value with that name.
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value
            : null;
    }

    public void SetValue(string hive, string key, string name, string value)
    {
        Directory.CreateDirectory(KeyDir(hive, key));
        // Replaces the whole values.xml with a single string value, so other values already on
        // that key are dropped.
        File.WriteAllText(Path.Combine(KeyDir(hive, key), "values.xml"),
            $"<values><value name=\"{SecurityElement.Escape(name)}\" type=\"string\">{SecurityElement.Escape(value)}</value></values>");
    }

    /// <summary>A 1.x copy as the old Inno-built setup left it, with the reader's data folder.</summary>
    public string AddLegacyCopy(string hive)
    {
        // The copy sits under home, not program files, whatever hive it is registered in.
        string dir = Path.Combine(Home, "PDF Central 1");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "PdfCentral.exe"), "1.x");
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "settings.ini"), "zoom=100");
        // InstallLocation ends in a separator here, unlike what the new setup writes.
        SetValue(hive, Uninstall + "_is1", "InstallLocation", dir + Path.DirectorySeparatorChar);
        return dir;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
