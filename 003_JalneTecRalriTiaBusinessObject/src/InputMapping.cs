namespace JalneTec.RalriTia.BusinessObject
{
    public class InputMapping
    {
        public int InputMappingId { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
    }
}
