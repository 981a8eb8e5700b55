namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// Interface for implementing a high resolution timer for realtime data
    /// </summary>
    public interface IHighAccuracyTimer
    {
        /// <summary>
        /// Friendly name to help with troubleshooting
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Period time in milliseconds
        /// </summary>
        Milliseconds PeriodMS { get; set; }

        /// <summary>
        /// Waits for timer to trigger
        /// </summary>
        void WaitForTrigger();
    }
}
