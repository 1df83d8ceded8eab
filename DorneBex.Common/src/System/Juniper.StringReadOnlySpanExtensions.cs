/*
 * Walks a character span segment by segment around one separator without allocating strings. Split
 * wraps the span in StringSpanSplitter, whose GetEnumerator returns itself so foreach can drive
 * MoveNext; each step yields a StringSpanSplitValue holding the segment and its zero-based
 * position.
 */
namespace System;

public static class StringReadOnlySpanExtensions
{
    /// <summary>
    /// Returns true if the underlying span includes the only given char.
    /// </summary>
    /// <param name="span"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool Matches(this ReadOnlySpan<char> span, char value)
        => span.Length == 1 && span[0] == value;

    public static StringSpanSplitter Split(this ReadOnlySpan<char> span, char splitCharacter)
        => new(span, splitCharacter);
}

public ref struct StringSpanSplitter
{
    private       ReadOnlySpan<char> _data;
    private readonly char                      _splitCharacter;
    private       int                _index;

    public StringSpanSplitter(ReadOnlySpan<char> data, char splitCharacter)
    {
        _data           = data;
        _splitCharacter = splitCharacter;
        Current         = new StringSpanSplitValue();
        _index          = 0;
    }

    public StringSpanSplitter GetEnumerator()
        => this;

    public bool MoveNext()
    {
        var data = _data;

        // A trailing separator yields no final empty segment: for "a," the remainder after "a" is
        // empty and the loop stops here. Empty input yields nothing.
        if (data.Length == 0)
            return false;

        var index = data.IndexOf(_splitCharacter);

        if (index == -1)
        {
            _data   = ReadOnlySpan<char>.Empty;
            Current = new StringSpanSplitValue(data, _index++);

            return true;
        }

        // Leading or doubled separators give empty segments: "a,,b" yields "a" (0), "" (1), "b"
        // (2).
        Current = new StringSpanSplitValue(data[..index], _index++);
        _data   = data[(index + 1)..];

        return true;
    }

    public StringSpanSplitValue Current { get; private set; }
}

public readonly ref struct StringSpanSplitValue
{
    public StringSpanSplitValue(ReadOnlySpan<char> data, int index)
    {
        Data  = data;
        Index = index;
    }

    public ReadOnlySpan<char> Data { get; }
    public int Index { get; }
    public void Deconstruct(out ReadOnlySpan<char> data) => data = Data;

    /// <summary>
    /// Lets a value be used directly where a span is expected.
    /// </summary>
    public static implicit operator ReadOnlySpan<char>(StringSpanSplitValue entry) => entry.Data;
}
