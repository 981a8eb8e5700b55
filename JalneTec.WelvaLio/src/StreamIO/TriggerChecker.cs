/*
 * Checks a list of channel triggers against one received DMX frame. A copy of the frame data is
 * wrapped in a UniverseInfo snapshot, then each trigger whose channel lies inside the data
 * compares that channel's value with its threshold, runs its action when the result flips, and
 * pushes the result with the snapshot to its injection stream.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.StreamIO;

static class TriggerChecker
{
    public static async Task CheckTriggers(
        RawDmxData dmxData,
        IList<DmxTriggerData> triggerList)
    {
        if (triggerList.Count == 0)
        {
            return;
        }

        IOutputProcessor.UniverseInfo? universeInfo = null;
        if (dmxData.DataOwner != null)
        {
            universeInfo = new IOutputProcessor.UniverseInfo
            {
                Data = new byte[dmxData.DataOwner.Memory.Length]
            };
            dmxData.DataOwner.Memory.CopyTo(universeInfo.Data);
            universeInfo.Update(dmxData);
        }

        foreach (var trigger in triggerList)
        {
            var receivedData = dmxData.DataOwner != null ? dmxData.DataOwner.Memory.Span : Span<byte>.Empty;
            var totalChannels = receivedData.Length;

            // Channel numbers are 1-based: channel 1 reads index 0, and channel 0 or any channel
            // past the data length is skipped.
            if (trigger.Channel >= 1 && trigger.Channel - 1 < totalChannels)
            {
                var value = receivedData[trigger.Channel - 1];

                // A WhileStreaming trigger with no state yet waits until its channel first reads
                // zero; until then it reports false and never runs its action.
                if (trigger.Mode == DmxTriggerModes.WhileStreaming && trigger.Instance.State == null)
                {
                    if (value > 0)
                    {
                        trigger.Instance.InjectReceivedData.OnNext((false, universeInfo));
                        continue;
                    }
                    trigger.Instance.State = 1;
                }

                var checkValue = value > trigger.Threshold;

                if (checkValue != trigger.Instance.IsTriggered)
                {
                    await trigger.Instance.Action(trigger.Instance.Id, checkValue);
                    trigger.Instance.IsTriggered = checkValue;
                }
                trigger.Instance.InjectReceivedData.OnNext((checkValue, universeInfo));
            }
        }
    }
}
