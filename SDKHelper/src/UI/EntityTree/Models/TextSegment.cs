/*
 * Immutable piece of text with a flag for highlighting, produced in order by HighlightedText.
 */
namespace SDKHelper.UI.EntityTree.Models;

/// <summary>
/// A portion of text with a flag indicating whether it should be highlighted
/// </summary>
public sealed class TextSegment
{
    public TextSegment(string text, bool isHighlighted)
    {
        Text = text;
        IsHighlighted = isHighlighted;
    }

    public string Text { get; }
    public bool IsHighlighted { get; }
}
