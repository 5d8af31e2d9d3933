/*
 * Holds the settings that describe how setup was started, as plain settable properties; the
 * desktop shortcut, launch-when-done, file-type registration and make-default switches start on,
 * every other flag starts off, and the strings start empty or null.
 */
namespace PdfCentral.Setup;

/// <summary>
/// What the installer, uninstaller and repair features know about the way they were started.
/// </summary>
internal sealed class Options
{
    public string InstallDir        { get; set; } = "";
    /// <summary>
    /// Starts as the zero value of InstallScope until something sets it.
    /// </summary>
    public InstallScope Scope       { get; set; }
    public bool DesktopShortcut     { get; set; } = true;
    public bool LaunchWhenDone      { get; set; } = true;
    public bool RegisterFileTypes   { get; set; } = true;
    public bool MakeDefault         { get; set; } = true;
    public bool Silent              { get; set; }
    public bool Uninstall           { get; set; }
    public bool Reinstall           { get; set; }
    public bool ScopeExplicit       { get; set; }
    public bool AutoInstall         { get; set; }
    public bool AutoUninstall       { get; set; }
    public bool Repair              { get; set; }
    public string? LogPath          { get; set; }
}
