/*
 * Position of one occurrence of the search text inside a field: where it starts and how long it is.
 */
namespace SDKHelper.UI.EntityTree.Models;

public sealed class MatchSpan
{
    public MatchSpan(int start, int length)
    {
        Start = start;
        Length = length;
    }

    public int Start { get; }

    public int Length { get; }
}
