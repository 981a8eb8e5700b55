using Haukcode.Reactive;
using Haukcode.Reactive.Subjects;

namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// A timeline event that has dim properties.
    /// </summary>
    public abstract class DimmableTimelineEvent : TimelineEvent
    {
        /// <summary>
        /// Final multiplier for the event - PER EVENT - and set by player. Normaly set once.
        /// </summary>
        public ISubjectWithValue<double> Dimmer { get; } = new SubjectWithValue<double>(1.0, false);

        /// <summary>
        /// Final muliplier for the event - PER EVENT - and set by player. This can be changed every frame. Normaly to 0.
        /// </summary>
        public ISubjectWithValue<double> EventDimmer { get; } = new SubjectWithValue<double>(1.0, false);

        /// <summary>
        /// The controller's dimmer value - used for fading by the controller it self. This can be changef every frame.
        /// </summary>
        public ISubjectWithValue<double> ControllerFadeDimmer { get; } = new SubjectWithValue<double>(1.0, false);

        /// <summary>
        /// Optional fade-in Duration, when play a candidate
        /// </summary>
        public Milliseconds? FadeInDuration { get; set; }

        /// <summary>
        /// Optional fade-out Duration, when play a candidate
        /// </summary>
        public Milliseconds? FadeOutDuration { get; set; }

        /// <summary>
        /// Only derived event types can be created. Each instance gets its own Dimmer, EventDimmer
        /// and ControllerFadeDimmer subjects, all starting at 1.0. The fade durations stay null
        /// until set.
        /// </summary>
        protected DimmableTimelineEvent()
        {
        }
    }
}
