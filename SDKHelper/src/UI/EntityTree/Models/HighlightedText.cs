/*
 * Splits a string into ordered segments in which each case-insensitive occurrence of the search
 * text is flagged as highlighted, keeping the original casing, plus an optional label.
 */
using System;
using System.Collections.Generic;

namespace SDKHelper.UI.EntityTree.Models;


/// <summary>
/// Represents text broken into segments with highlight flags
/// </summary>
public sealed class HighlightedText
{
    public HighlightedText(string text, string searchText, string? label = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null or empty text yields one empty, unhighlighted segment.
            Segments = new List<TextSegment>
            {
                new(text ?? string.Empty, isHighlighted: false)
            };
            Label = label;
            return;
        }

        var segments = new List<TextSegment>();
        if (string.IsNullOrEmpty(searchText))
        {
            // With no search text the whole string is one plain segment.
            segments.Add(new TextSegment(text, isHighlighted: false));
            Segments = segments;
            Label = label;
            return;
        }

        int lastIndex = 0;
        int currentIndex = 0;
        // Example: text "Camera cam", search "cam"; a match at 0 adds "Cam" highlighted and moves
        // to 3, the next at 7 adds "era " plain then "cam" highlighted, and index 10 ends the
        // text, so no tail is added.
        while (currentIndex < text.Length)
        {
            var matchIndex = text.IndexOf(searchText, currentIndex, StringComparison.OrdinalIgnoreCase);
            if (matchIndex < 0)
                break;

            if (matchIndex > lastIndex)
            {
                segments.Add(new TextSegment(text.Substring(lastIndex, matchIndex - lastIndex), isHighlighted: false));
            }

            segments.Add(new TextSegment(text.Substring(matchIndex, searchText.Length), isHighlighted: true));
            lastIndex = matchIndex + searchText.Length;
            // Searching resumes after the whole match, so matches never overlap: "aaa" searched
            // for "aa" highlights the first two letters and leaves "a" plain.
            currentIndex = matchIndex + searchText.Length;
        }

        if (lastIndex < text.Length)
        {
            segments.Add(new TextSegment(text.Substring(lastIndex), isHighlighted: false));
        }

        Segments = segments;
        Label = label;
    }

    public IReadOnlyList<TextSegment> Segments { get; }
    public string? Label { get; }
}
