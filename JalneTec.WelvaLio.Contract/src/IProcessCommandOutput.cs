/*
 * Processing command that writes to an output writer only.
 */
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IProcessCommandOutput : IProcessCommand
    {
        Task Execute(ProcessorContext context, IOutputWriter outputWriter);
    }
}
