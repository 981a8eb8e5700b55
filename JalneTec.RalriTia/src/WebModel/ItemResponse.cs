namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// The reply body of a web request that returns one item
/// </summary>
public class ItemResponse
{
    public ItemResponse() { }

    public ItemResponse(object? data)
    {
        Data = data;
    }

    public object? Data { get; set; }
}
