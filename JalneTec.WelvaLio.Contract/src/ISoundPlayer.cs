/*
 * Sound playback item that is also an ISyncItem. Play starts it with loop count, fades and start
 * position. It exposes volume, pan, speakers, position and seek id, with observables for status
 * and for done-playing.
 */
using Haukcode.Reactive.Linq;
using System;

namespace JalneTec.WelvaLio.Contract
{
    public interface ISoundPlayer : ISyncItem, IDisposable
    {
        double Volume { get; set; }

        int PlayerId { get; }

        string Code { get; }

        string Name { get; }

        int? InternalSoundId { get; }

        Milliseconds? DurationMS { get; }

        bool IsActive { get; }

        /// <summary>
        /// With no arguments, Play runs once with no fade-in, no fade-out and a null start
        /// position.
        /// </summary>
        void Play(int loop = 1, Milliseconds? fadeInDuration = null, Milliseconds? fadeOutDuration = null, Milliseconds? startPos = null);

        IObservable<bool> DonePlayingObservable { get; }

        IObservableWithValue<PlayerStatuses> PlaybackActive { get; }

        void StopPlayback();

        Speakers Speakers { get; }

        Milliseconds? PositionMS { get; }

        int SeekId { get; }

        double Pan { get; set; }

        void StopAtCompletion();

        void JumpToPosition(Milliseconds positionMS);
    }
}
