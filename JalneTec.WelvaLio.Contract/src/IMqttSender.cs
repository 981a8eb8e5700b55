/*
 * Publishes a string payload to an MQTT topic asynchronously.
 */
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IMqttSender
    {
        Task SendAsync(string topic, string data);
    }
}
