/*
 * Outputs one frame within a processor context, with an optional callback that receives DMX
 * frames.
 */
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IOutputWriter
    {
        Task Output(ProcessorContext context, OutputFrame outputFrame, System.Action<BaseDmxFrame> action = null);
    }
}
