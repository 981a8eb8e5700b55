using System.Collections;

namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// The reply body of a web request that returns a list
/// </summary>
public class ListResponse
{
    public ListResponse(IList items, int count)
    {
        Items = items;
        Count = count;
    }

    public IList Items { get; }

    public int Count { get; }
}
