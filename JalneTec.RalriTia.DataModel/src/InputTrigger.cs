/*
 * Entity for an input trigger: Code, Name, an optional TriggerAction row reached through
 * TriggerActionId, and the rest of the trigger in Value.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class InputTrigger : ICodeRecord
    {
        public int InputTriggerId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public int? TriggerActionId { get; set; }
        public TriggerAction? TriggerAction { get; set; }
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}
