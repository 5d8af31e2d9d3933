using System.Runtime.InteropServices;

namespace PdfCentral.Setup;

internal static partial class FileAssociations
{
    /// <summary>The shell's coclass behind <see cref="IApplicationAssociationRegistrationUI"/>.</summary>
    [ComImport, Guid("1968106d-f3b5-44cf-890e-116fcb9ecef1")]
    private class ApplicationAssociationRegistrationUI
    {
    }
}
