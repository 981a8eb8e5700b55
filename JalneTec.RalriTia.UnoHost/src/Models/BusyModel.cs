namespace JalneTec.RalriTia.Models;

/// <summary>
/// What the busy overlay shows: a title and the status lines of the running operation.
/// </summary>
public class BusyModel
{
    public string Title { get; set; } = string.Empty;

    public IObservable<string> Status { get; set; } = System.Reactive.Linq.Observable.Empty<string>();
}
