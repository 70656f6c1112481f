using System.Windows;

namespace Cylenor;

internal sealed class WindowsTextClipboard : ITextClipboard
{
    /// <summary>
    /// The WPF clipboard must be called from an STA thread.
    /// </summary>
    public string ReadText() =>
        Clipboard.GetText(TextDataFormat.UnicodeText);

    public void WriteText(string value) =>
        Clipboard.SetText(value, TextDataFormat.UnicodeText);
}
