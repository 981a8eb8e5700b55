using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// Beats 1 to 4 at the set tempo.
/// </summary>
public interface IMetronomeManager
{
    IObservable<BeatEvent> Beats { get; }
    double CurrentBpm { get; }
    double LatencyMs { get; set; }
    void SetBpm(double bpm);
    void Tap();
}
