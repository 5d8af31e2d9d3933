using System;

namespace PdfCentral.Setup
{
    /// <summary>
    /// A failure that carries the exit code the installer should report and a message
    /// that can be shown to the user.
    /// </summary>
    internal sealed class SetupException : Exception
    {
        public int ExitCode { get; }
        /// <summary>
        /// RunSilent returns this code unchanged as the process exit code.
        /// </summary>
        public SetupException(int exitCode, string message) : base(message) => ExitCode = exitCode;
    }
}
