namespace PdfCentral.Setup;

/// <summary>
/// Where the install routines report what they do: the setup window, or the log in a silent run.
/// </summary>
internal interface IProgressSink
{
    void Status(string text);
    void Percent(int value);
    /// <summary>Asks a yes/no question; a silent run answers <paramref name="silentAnswer"/>.</summary>
    bool Ask(string question, bool silentAnswer);
}
