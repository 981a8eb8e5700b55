/*
 * Sets a single digital output port on or off.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface IHasDigitalOutput
    {
        void SetDigitalOutput(byte port, bool value);
    }
}
