namespace JalneTec.RalriTia.BusinessObject
{
    public class Sound
    {
    }
}
