// Stand-in for the host SDK (Genetec.Collections.Generic): collection helpers. It is not the
// host's SDK.
namespace Genetec.Collections.Generic
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items) collection.Add(item);
        }
    }
}
