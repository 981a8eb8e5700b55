namespace JalneTec.WelvaLio;

/// <summary>
/// A master clock used while debugging; stagers keep shallower queues with it.
/// </summary>
public class DebugMasterClock : MasterClock
{
}
