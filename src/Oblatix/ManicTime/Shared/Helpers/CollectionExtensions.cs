namespace Oblatix.ManicTime.Shared.Helpers;

public static class CollectionExtensions
{
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        // Removes one occurrence of each item. Items that are not present are skipped.
        foreach (var item in items)
            collection.Remove(item);
    }
}
