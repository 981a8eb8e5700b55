/*
 * Entity pairing an action Type string with a PlayCode.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class ContinuousAction
    {
        public int ContinuousActionId { get; set; }
        public string? Type { get; set; }
        public string? PlayCode { get; set; }
    }
}
