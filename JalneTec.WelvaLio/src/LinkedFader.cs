using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// This fader links itself to an existing fader.
/// Class is here for BaseFader innate knowledge of linked faders
/// </summary>
public class LinkedFader : BaseFader, ILinkedFader
{
    /// <summary>
    /// Initializes an instance of a linked fader
    /// </summary>
    /// <param name="fadeKey">Key, like homeAux51</param>
    /// <param name="data">Fader data segments</param>
    /// <param name="preAction">Action before the fade</param>
    /// <param name="postAction">Action after the fade</param>
    public LinkedFader(string fadeKey, IList<FaderData> data, Action preAction, Action postAction) : base(fadeKey, preAction, postAction, data)
    {
    }


}
