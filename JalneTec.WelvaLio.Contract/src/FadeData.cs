/*
 * A settable pair of an integer id and a string key.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class FadeData
    {
        public int Id { get; set; }
        public string Key { get; set; }
    }
}
