/*
 * Two DMX trigger modes: Normal, value 0, and WhileStreaming, value 1.
 */
namespace JalneTec.WelvaLio.Contract
{
    public enum DmxTriggerModes
    {
        Normal,
        WhileStreaming,
    }
}
