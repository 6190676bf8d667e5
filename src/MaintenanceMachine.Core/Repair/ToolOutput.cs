using System;
using System.Text;
using System.Text.RegularExpressions;

namespace MaintenanceMachine.Core.Repair;

/// <summary>A percentage (or similar) reported by a repair tool; <c>null</c> means indeterminate.</summary>
/// <param name="Stage">The last line of text the tool wrote.</param>
public sealed record ToolProgress(string Stage, double? Percent);

/// <summary>
/// Turns a raw console stream into <see cref="ToolProgress"/>. Windows consoles report
/// in-place progress with carriage returns rather than newlines, and DISM can additionally
/// wrap that text in ANSI cursor-motion escapes, which are scrubbed here.
/// </summary>
public abstract partial class ToolOutputParser
{
    private readonly StringBuilder _all = new();
    private readonly StringBuilder _pending = new();
    private string _partialEscape = string.Empty;

    /// <summary>The latest progress report, or <c>null</c> until the tool writes its first one.</summary>
    public ToolProgress? Latest { get; protected set; }

    /// <summary>Everything the tool has written, ANSI escapes scrubbed (the "tool output" log).</summary>
    public string Text => _all.ToString();

    /// <summary>
    /// Feeds a chunk of the tool's output. Returns <c>true</c> when the latest progress changed.
    /// A chunk ending in the middle of an escape sequence waits for completion instead of
    /// leaking control bytes into the progress text.
    /// </summary>
    public bool Feed(string chunk)
    {
        // Prepending the held-back tail lets the regex see the whole sequence at once.
        var data = _partialEscape + chunk;
        _partialEscape = string.Empty;

        // A chunk can end in the middle of an escape sequence, so the next chunk would deliver
        // raw control bytes. Hold an incomplete tail back until the next chunk completes it.
        var escape = data.LastIndexOf('\x1b');
        // A tail of 32 characters or more that still isn't a complete escape goes through as
        // ordinary text, so at most 31 characters are ever held back.
        if (escape >= 0 && !AnsiEscape().IsMatch(data[escape..]) && data.Length - escape < 32)
        {
            _partialEscape = data[escape..];
            data = data[..escape];
        }

        // The escapes are scrubbed before the text is logged or parsed.
        var cleaned = AnsiEscape().Replace(data, string.Empty);
        _all.Append(cleaned);
        _pending.Append(cleaned);

        var changed = false;
        var text = _pending.ToString();
        var lastEnd = text.LastIndexOfAny(['\r', '\n']);
        // With no separator yet, the cleaned text is still logged but nothing is parsed.
        if (lastEnd < 0) return false;

        // Completed segments, split on both \r and \n; the unfinished tail stays pending.
        foreach (var segment in text[..lastEnd].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var before = Latest;
            OnSegment(segment.Trim());
            // Records compare by value, so a segment that repeats the same stage and percent
            // doesn't count as a change.
            changed |= !Equals(before, Latest);
        }

        // Only text after the last separator stays pending: with "10%\r2" the segment "10%" is
        // processed and "2" waits.
        _pending.Clear().Append(text[(lastEnd + 1)..]);
        return changed;
    }

    /// <summary>Processes one completed segment of text free of line/carriage separators.</summary>
    protected abstract void OnSegment(string segment);

    /// <summary>
    /// ANSI escape sequences: CSI sequences (cursor motion, erase, scroll), OSC sequences
    /// terminated by BEL, character-set selections and keypad modes.
    /// </summary>
    [GeneratedRegex(@"\x1B(\[[0-9;?]*[ -/]*[@-~]|\][^\x07]*\x07|[()][A-Z0-9]|[=>])")]
    private static partial Regex AnsiEscape();
}
