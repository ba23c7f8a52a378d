using System.Text;

namespace App.Web.UI;

public class ConsoleUIWriter(ConsoleUI ui, bool isError) : TextWriter
{
    private readonly StringBuilder _line = new();

    public override Encoding Encoding => Encoding.UTF8;

    /// <summary>
    /// Only Write(char) is overridden, so TextWriter routes all other writes through it.
    /// </summary>
    public override void Write(char value)
    {
        if (value == '\n')
        {
            // Text after the last newline stays buffered.
            ui.AppendLine(_line.ToString().TrimEnd('\r'));
            _line.Clear();
            return;
        }

        _line.Append(value);
    }
}
