/*
 * Processing command that reads from an input reader and writes to an output writer.
 */
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IProcessCommandInputOutput : IProcessCommand
    {
        Task Execute(ProcessorContext context, IInputReader inputReader, IOutputWriter outputWriter);
    }
}
