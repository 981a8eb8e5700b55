namespace JalneTec.RalriTia.BusinessObject
{
    public class Cue
    {
    }
}
