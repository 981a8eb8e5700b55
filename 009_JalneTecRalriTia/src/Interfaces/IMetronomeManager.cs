using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

public interface IMetronomeManager
{
    IObservable<BeatEvent> Beats { get; }
    double CurrentBpm { get; }
    double LatencyMs { get; set; }
    void SetBpm(double bpm);
    void Tap();
}
