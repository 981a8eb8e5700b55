namespace JalneTec.RalriTia.Common
{
    /// <summary>
    /// Runs an action when disposed.
    /// </summary>
    public class ActionOnDispose : IDisposable
    {
        private readonly Action action;

        public ActionOnDispose(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            action();
        }
    }
}
