namespace PdfCentral.Setup;

/// <summary>Who an install is for; the registry root and the default folder follow from it.</summary>
internal enum InstallScope
{
    CurrentUser = 0,
    AllUsers = 1,
}
