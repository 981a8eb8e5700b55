/*
 * A control's state as a string, an integer value and a double position.
 */
namespace JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl
{
    public class ExtCtrlControlData
    {
        public string? StringValue { get; set; }
        public int Value { get; set; }
        public double Position { get; set; }
    }
}
