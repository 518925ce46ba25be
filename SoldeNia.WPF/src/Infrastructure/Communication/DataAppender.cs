/*
 * Gathers received text pieces and hands back the whole lines ended by the terminator (a newline
 * when none is set), keeping the unfinished rest for the next piece.
 */
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class DataAppender
{
    private readonly StringBuilder buffer = new();

    public string Terminator { get; set; } = "\n";

    public IReadOnlyList<string> Add(string piece)
    {
        lock (buffer)
        {
            var terminator = string.IsNullOrEmpty(Terminator) ? "\n" : Terminator;
            var text = buffer.Append(piece).ToString();
            var end = text.LastIndexOf(terminator, StringComparison.Ordinal);
            if (end < 0) return [];
            buffer.Remove(0, end + terminator.Length);
            return text[..end].Split(terminator);
        }
    }

    public void Clear()
    {
        lock (buffer) buffer.Clear();
    }
}
