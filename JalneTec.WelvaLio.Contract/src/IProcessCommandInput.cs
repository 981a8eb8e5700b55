/*
 * Processing command that runs against an input reader.
 */
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IProcessCommandInput : IProcessCommand
    {
        Task Execute(ProcessorContext context, IInputReader inputReader);
    }
}
