namespace JalneTec.RalriTia.Extensions;

public static class UiExtensions
{
    /// <summary>
    /// Replaces the whole content of the collection with the items.
    /// </summary>
    public static void ReplaceWith<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        var newItems = items.ToList();
        collection.Clear();
        foreach (var item in newItems)
            collection.Add(item);
    }
}
