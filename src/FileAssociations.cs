using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PdfCentral.Setup;

internal static partial class FileAssociations
{
    /// <summary>
    /// The GUID and the IUnknown layout must match the shell's own declaration of this interface,
    /// or the cast on the created object fails.
    /// </summary>
    [ComImport, Guid("1f76a169-f994-40ac-8fc8-0959e8874710"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationAssociationRegistrationUI
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT instead of throwing, so a refusal can fall through to
        /// the general settings page.
        /// </summary>
        [PreserveSig]
        int LaunchAdvancedAssociationUI([MarshalAs(UnmanagedType.LPWStr)] string appRegistryName);
    }

    public const string ProgId = "PDFCentral.Document";
    public const string Extension = ".pdf";
    public const string RegisteredName = "PDF Central";

    private const string VendorKey = @"Software\PDF Central";
    private const string CapabilitiesKey = @"Software\PDF Central\Capabilities";
    private const string PreviousDefaultValue = "PreviousPdfDefault";

    /// <summary>
    /// These numbers are the ASSOCSTR values AssocQueryStringW takes, not indexes of our own.
    /// </summary>
    private const int AssocStrExecutable = 2;
    private const int AssocStrFriendlyAppName = 4;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryStringW(
        uint flags,
        int str,
        string assoc,
        string extra,
        StringBuilder output,
        ref uint length);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    public static void Register(InstallScope scope, string installDir)
    {
        // IsDefaultHandler rebuilds this same path and compares it whole, so both must join
        // installDir with the same file name.
        string exe       = Path.Combine(installDir, "PdfCentral.exe");
        // Both parts are quoted so paths with spaces arrive as one argument, e.g. "C:\Program
        // Files\PDF Central\PdfCentral.exe" "%1".
        string command   = "\"" + exe + "\" \"%1\"";
        // The ",0" suffix selects the first icon resource in the executable.
        string iconValue = "\"" + exe + "\",0";

        using var root = Root(scope);

        // The document type. Per-user (HKCU) it outranks the machine-wide one, so a
        // per-user install of PDF Central takes precedence over an existing machine install.
        using (var classes = root.CreateSubKey(@"Software\Classes"))
        {
            using (var progId = classes!.CreateSubKey(ProgId))
            {
                progId.SetValue("", "PDF Document");
                progId.SetValue("FriendlyTypeName", "PDF Document");

                using (var icon = progId.CreateSubKey("DefaultIcon"))
                    icon.SetValue("", iconValue);

                using var open = progId.CreateSubKey(@"shell\open\command");
                open.SetValue("", command);
            }

            // .pdf itself. OpenWithProgids lists PDF Central among the programs for the
            // type; the default is only taken when ClaimSystemDefault allows it.
            using (var pdf = classes.CreateSubKey(Extension))
            {
                using (var openWith = pdf!.CreateSubKey("OpenWithProgids"))
                    openWith.SetValue(ProgId, "", RegistryValueKind.String);

                // Filled only when empty, so values another program set for .pdf are left as they
                // are.
                if (string.IsNullOrEmpty(pdf.GetValue("Content Type") as string))
                    pdf.SetValue("Content Type", "application/pdf");

                if (string.IsNullOrEmpty(pdf.GetValue("PerceivedType") as string))
                    pdf.SetValue("PerceivedType", "document");

                ClaimSystemDefault(root, pdf);
            }

            // The executable itself, so Windows lists it in "Open with" under its
            // friendly name and knows what launching it with a file should mean.
            using (var app = classes.CreateSubKey(@"Applications\PdfCentral.exe"))
            {
                app.SetValue("FriendlyAppName", RegisteredName);

                using (var icon = app.CreateSubKey("DefaultIcon"))
                    icon.SetValue("", iconValue);

                using (var open = app.CreateSubKey(@"shell\open\command"))
                    open.SetValue("", command);

                using var supported = app.CreateSubKey("SupportedTypes");
                supported.SetValue(Extension, "");
            }
        }

        // How Windows finds out that PDF Central can handle .pdf at all.
        using (var capabilities = root.CreateSubKey(CapabilitiesKey))
        {
            capabilities.SetValue("ApplicationName", RegisteredName);
            capabilities.SetValue("ApplicationDescription", "A fast, free PDF reader from ValsaVan.");
            capabilities.SetValue("ApplicationIcon", iconValue);

            using (var ext = capabilities.CreateSubKey("FileAssociations"))
                ext.SetValue(Extension, ProgId);

            using (var mime = capabilities.CreateSubKey("MIMEAssociations"))
                mime.SetValue("application/pdf", ProgId);
        }

        // The value is a path under the same root, so it must stay equal to CapabilitiesKey.
        using (var registered = root.CreateSubKey(@"Software\RegisteredApplications"))
            registered.SetValue(RegisteredName, CapabilitiesKey);

        NotifyShell();
        Log.Write($"Registered {ProgId} for {Extension} ({scope})");
    }

    /// <summary>
    /// Decides whether PDF Central takes the default file type for .pdf, and what happens
    /// to the previous one.
    /// </summary>
    /// <remarks>
    /// The default is taken only when the system-wide default for .pdf names no existing
    /// document type and has no open command of its own. The previous value is kept under
    /// the vendor key so that uninstalling can restore it.
    /// </remarks>
    private static void ClaimSystemDefault(RegistryKey root, RegistryKey ext)
    {
        string current    = "";
        bool   programKnown = false;

        try
        {
            // ClassesRoot is the merged view, per-user over machine, so this sees the default the
            // shell would use, not only this scope's key.
            using var system = Registry.ClassesRoot.OpenSubKey(Extension);
            current = system?.GetValue("") as string ?? "";

            // Our own ProgId as the current default does not count as another reader.
            if (current.Length > 0 && !string.Equals(current, ProgId, StringComparison.OrdinalIgnoreCase))
            {
                using var currentProgId = Registry.ClassesRoot.OpenSubKey(current);
                programKnown = currentProgId != null;
            }

            // An open command directly under .pdf counts as a working reader even when no document
            // type is named.
            using var command = system?.OpenSubKey(@"shell\open\command");
            if (command != null)
                programKnown = true;
        }
        catch
        {
            // Unreadable is treated the same as no reader at all.
        }

        if (programKnown)
            return;

        // Read from this scope's own key, not the merged view, so what is saved is what this scope
        // had.
        string previousDefault = ext.GetValue("") as string ?? "";

        // Returning before the vendor key is written keeps a reinstall from saving our own ProgId
        // as the previous default, which uninstall would then restore.
        if (string.Equals(previousDefault, ProgId, StringComparison.OrdinalIgnoreCase))
            return;   // Already ours, from an earlier install.

        using var vendor = root.CreateSubKey(VendorKey);
        vendor!.SetValue(PreviousDefaultValue, previousDefault);  // empty value = none was set
        ext.SetValue("", ProgId);

        Log.Write(current.Length == 0
            ? $"No system-wide default for {Extension}; PDF Central takes it"
            : $"System-wide default for {Extension} ('{current}') names no document type; PDF Central takes it");
    }

    public static void Unregister(InstallScope scope)
    {
        using var root = Root(scope);

        // Only relinquish the default if we are still it; leave anything the user has
        // since chosen alone.
        try
        {
            using var ext = root.OpenSubKey(@"Software\Classes\" + Extension, writable: true);
            // Any other value means the default changed after install and is left untouched.
            if (ext != null && string.Equals(ext.GetValue("") as string, ProgId, StringComparison.OrdinalIgnoreCase))
            {
                using var vendor = root.OpenSubKey(VendorKey);
                // This must be read before DeleteTree removes VendorKey further down.
                string previous  = vendor?.GetValue(PreviousDefaultValue) as string ?? "";

                if (previous.Length > 0)
                    ext.SetValue("", previous);
                else
                    ext.DeleteValue("", false);

                Log.Write($"Restored the system-wide default for {Extension} to '{previous}'");
            }

            // This runs whether or not the default was ours, and ext may be null here.
            using (var openWith = ext?.OpenSubKey("OpenWithProgids", writable: true))
                openWith?.DeleteValue(ProgId, false);
        }
        catch (Exception ex) { Log.Write("Extension cleanup", ex); }

        DeleteTree(root, @"Software\Classes\" + ProgId);
        DeleteTree(root, @"Software\Classes\Applications\PdfCentral.exe");
        DeleteTree(root, VendorKey);

        try
        {
            using var registered = root.OpenSubKey(@"Software\RegisteredApplications", writable: true);
            registered?.DeleteValue(RegisteredName, false);
        }
        catch (Exception ex) { Log.Write("RegisteredApplications cleanup", ex); }

        NotifyShell();
        Log.Write($"Unregistered {ProgId} ({scope})");
    }

    /// <summary>Whether Windows currently hands .pdf files to our executable, for either scope.</summary>
    public static bool IsDefaultHandler(string installDir)
    {
        string? handler = CurrentHandlerExe();
        return handler != null
            && string.Equals(handler, Path.Combine(installDir, "PdfCentral.exe"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The executable Windows resolves for .pdf right now, taking both scopes into account
    /// the same way the shell does (per user outranks machine).
    /// </summary>
    public static string? CurrentHandlerExe() => AssocQuery(AssocStrExecutable);

    /// <summary>The friendly name of the current handler, e.g. "PDF Central" or "Microsoft Edge".</summary>
    public static string? CurrentHandlerName() => AssocQuery(AssocStrFriendlyAppName);

    private static string? AssocQuery(int what)
    {
        try
        {
            // Called first with no buffer to learn the length in characters, then again to fill
            // it; 0 from the second call is S_OK.
            uint size = 0;
            AssocQueryStringW(0, what, Extension, "open", null, ref size);
            if (size == 0) return null;

            var output = new StringBuilder((int)size + 1);
            return AssocQueryStringW(0, what, Extension, "open", output, ref size) == 0 ? output.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static void NotifyShell()
    {
        // ASSOCCHANGED makes Explorer drop its cached associations; FLUSH waits until that has
        // been handled.
        try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0x1000 /* SHCNF_FLUSH */, IntPtr.Zero, IntPtr.Zero); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Opens the screen where Windows' hash-protected association can be set. There is no
    /// supported way for an installer to do that silently.
    /// </summary>
    public static void OpenDefaultAppsSettings(InstallScope scope)
    {
        // Windows 11 can open Default apps straight on PDF Central's own page.
        if (WindowsBuild() >= 22000)
        {
            // This must name the same hive that Root(scope) wrote to, or the page looks for the
            // registration in the wrong place.
            string hiveParameter = scope == InstallScope.AllUsers ? "registeredAppMachine" : "registeredAppUser";

            if (StartUri($"ms-settings:defaultapps?{hiveParameter}={Uri.EscapeDataString(RegisteredName)}"))
                return;
        }

        try
        {
            var ui = (IApplicationAssociationRegistrationUI)new ApplicationAssociationRegistrationUI();

            // 0 is S_OK; any other HRESULT falls through to the general Default apps page.
            if (ui.LaunchAdvancedAssociationUI(RegisteredName) == 0)
            {
                Log.Write("Opened Default apps (COM)");
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Write("LaunchAdvancedAssociationUI", ex);
        }

        StartUri("ms-settings:defaultapps");
    }

    private static bool StartUri(string uri)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            Log.Write($"Opened {uri}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"Could not open {uri}", ex);
            return false;
        }
    }

    /// <summary>
    /// Machine scope uses the 64-bit view so a 32-bit process reads and writes the same HKLM keys
    /// on install and uninstall.
    /// </summary>
    internal static RegistryKey Root(InstallScope scope) => scope == InstallScope.CurrentUser
        ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
        : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static void DeleteTree(RegistryKey root, string path)
    {
        // A missing key is not an error; other failures are logged so the remaining cleanup still
        // runs.
        try { root.DeleteSubKeyTree(path, throwOnMissingSubKey: false); }
        catch (Exception ex) { Log.Write($"Could not remove {path}", ex); }
    }

    private static int WindowsBuild()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing or non-numeric build gives 0, which always skips the Windows 11 settings
            // link.
            return int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out int build) ? build : 0;
        }
        catch
        {
            return 0;
        }
    }
}
