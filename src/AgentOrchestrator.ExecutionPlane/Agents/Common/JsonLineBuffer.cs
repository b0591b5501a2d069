using System.Text;

namespace AgentOrchestrator.ExecutionPlane.Agents.Common;

/// <summary>
/// Splits streamed text into <c>\n</c>-terminated lines and keeps the UTF-8 size of the unterminated tail, so an
/// endless line is noticed while it is still arriving. Bytes are counted per char as they are appended: a
/// surrogate pair split across two chunks still counts as four bytes.
/// </summary>
public sealed class JsonLineBuffer
{
    private readonly int _maxLineBytes;
    private readonly StringBuilder _buffer = new();
    private int _newlines;
    private int _tailBytes;

    public JsonLineBuffer(int maxLineBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLineBytes, 1);
        _maxLineBytes = maxLineBytes;
    }

    public bool IsEmpty => _buffer.Length == 0;

    /// <summary>UTF-8 bytes of the text after the last newline.</summary>
    public int BufferedByteLength => _tailBytes;

    /// <summary>The unterminated tail is already over the limit.</summary>
    public bool ExceedsLimit => _tailBytes > _maxLineBytes;

    public void Append(string text)
    {
        foreach (var ch in text)
        {
            if (ch == '\n')
            {
                _newlines++;
                _tailBytes = 0;
            }
            else
            {
                _tailBytes += ch < 0x80 ? 1 : ch < 0x800 || char.IsSurrogate(ch) ? 2 : 3;
            }
        }

        _buffer.Append(text);
    }

    /// <summary>Takes the next complete line, without its <c>\n</c> or a trailing <c>\r</c>.</summary>
    public bool TryTakeLine(out string line, out bool exceedsLimit)
    {
        if (_newlines == 0)
        {
            line = string.Empty;
            exceedsLimit = false;
            return false;
        }

        var text = _buffer.ToString();
        var end = text.IndexOf('\n');
        line = TrimCarriageReturn(text[..end]);
        _buffer.Remove(0, end + 1);
        _newlines--;
        exceedsLimit = Encoding.UTF8.GetByteCount(line) > _maxLineBytes;
        return true;
    }

    /// <summary>Returns the unterminated tail and clears the buffer.</summary>
    public string TakeRemainder()
    {
        var remainder = TrimCarriageReturn(_buffer.ToString());
        Clear();
        return remainder;
    }

    public void Clear()
    {
        _buffer.Clear();
        _newlines = 0;
        _tailBytes = 0;
    }

    private static string TrimCarriageReturn(string line) =>
        line.EndsWith('\r') ? line[..^1] : line;
}
