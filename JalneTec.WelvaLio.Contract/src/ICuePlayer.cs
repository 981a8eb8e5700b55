/*
 * Cue-specific player surface on top of IPlayer: playback position with and without loops, loop
 * and seek counters, channel offset, layer, zone and priority override, plus jump, pause, resume
 * and a blocking wait for completion.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface ICuePlayer : IPlayer
    {
        int? InternalCueId { get; }

        Milliseconds? PositionMS { get; }



        Milliseconds? NonLoopPositionMS { get; }

        int LoopCount { get; }

        int Loop { get; }

        int SeekId { get; }

        int ChannelOffset { get; set; }
        int PlaybackLayer { get; set; }

        Milliseconds? MaxDurationMS { get; }

        void JumpToPosition(Milliseconds positionMS);

        void Pause();

        void Resume();

        void WaitForCompletion();
        int? ZoneId { get; set; }
        byte? PriorityOverride { get; set; }
    }
}
