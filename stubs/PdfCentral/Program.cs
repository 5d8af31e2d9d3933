// Stand-in for PdfCentral.exe, the PDF reader, which is not part of this source: a window whose title names the file it was asked to open.
using System;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        string title = "PDF Central" + (args.Length > 0 ? " - " + Path.GetFileName(args[0]) : "");
        Application.Run(new Form { Text = title, Width = 640, Height = 480 });
    }
}
