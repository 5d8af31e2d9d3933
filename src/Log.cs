using System;
using System.IO;
using System.Text;

namespace PdfCentral.Setup
{
    /// <summary>
    /// The file where this installer records what it does. By default it is in
    /// <c>%TEMP%</c>; <c>/LOG=</c> names another file. If the log cannot be opened,
    /// the installer goes on without one.
    /// </summary>
    internal static class Log
    {
        private static readonly object Gate = new object();
        private static StreamWriter _writer;

        public static string Path { get; private set; } = "";

        public static void Open(string requestedPath)
        {
            // A blank or whitespace-only path means the default file.
            Path = string.IsNullOrWhiteSpace(requestedPath)
                ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PDFCentral-Setup.log")
                : requestedPath;
            try
            {
                // An existing log is appended to only while it is at most 512 KB (524,288 bytes).
                // A larger one is overwritten, which keeps the file from growing without limit.
                bool append = File.Exists(Path) && new FileInfo(Path).Length <= 512 * 1024;
                // Each line reaches the disk at once, so the log survives an abrupt exit.
                _writer = new StreamWriter(Path, append, Encoding.UTF8) { AutoFlush = true };
                _writer.WriteLine();
                _writer.WriteLine(new string('-', 60));
            }
            catch { _writer = null; }
        }

        public static void Write(string message)
        {
            lock (Gate)
            {
                // Writes are silently dropped when the file could not be opened or after Close.
                if (_writer == null) return;
                _writer.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}  {1}", DateTime.Now, message));
            }
        }

        public static void Write(string message, Exception ex) =>
            Write(message + ": " + ex.GetType().Name + ": " + ex.Message);

        public static void Close()
        {
            lock (Gate) { _writer?.Dispose(); _writer = null; }
        }
    }
}
