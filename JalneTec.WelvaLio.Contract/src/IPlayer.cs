/*
 * Playback contract: a status observable, four dimmer levels, faders and a stream of timed data
 * operations. ApplyDimmer takes per-key player data and returns, per key, a buffer and a cue fade
 * mask. SetCueFadeMask supplies those masks. Fades come from AddFader, AddFadeInDimmer and
 * AddLinkedFader, and SyncItem holds the item kept in step with this player.
 */
using Haukcode.Reactive.Linq;
using System;
using System.Buffers;
using System.Collections.Generic;

namespace JalneTec.WelvaLio.Contract
{
    public interface IPlayer : IDisposable
    {
        IObservableWithValue<PlayerStatuses> PlaybackActive { get; }

        double MasterDimmer { get; set; }

        double ControllerDimmer { get; set; }

        double CueDimmer { get; set; }

        double ControllerFadeDimmer { get; set; }

        Milliseconds? DurationMS { get; }

        bool RequiresDimmer { get; }

        string Id { get; }

        /// <summary>
        /// Each returned IMemoryOwner is a pooled buffer. Whoever receives it becomes responsible
        /// for disposing it once the data has been used.
        /// </summary>
        IDictionary<int, (IMemoryOwner<byte> memoryOwner, bool[] cueFadeMask)> ApplyDimmer(IDictionary<int, ReadOnlyMemory<byte>> playerData);





        IFader AddFader(string key, Milliseconds? startTimeMS, Milliseconds duration, IList<FaderData> data, Action preAction = null, Action postAction = null);

        IFader AddFader(string key, Milliseconds? startTimeMS, Milliseconds duration, Action<double> action, double startValue, double endValue, Action preAction = null, Action postAction = null);

        /// <summary>
        /// The linked fader hangs off an existing IFader, and the returned ILinkedFader only
        /// reports Completed.
        /// </summary>
        ILinkedFader AddLinkedFader(IFader fader, string key, Action<double> action, double startValue, double endValue, Action preAction = null, Action postAction = null);

        IFader AddFadeInDimmer(Milliseconds? startTimeMS, Milliseconds duration, Action preAction = null, Action postAction = null);

        IObservable<(Milliseconds, TriggerDataOperations, object)> DataOperator { get; }

        void SetCueFadeMask(Dictionary<int, bool[]> cueFadeMasks);

        void StopPlayback();

        ISyncItem SyncItem { get; set; }



        void StopAtCompletion();


        void SetLastUsedLoopCount(int loopCount);




    }
}
