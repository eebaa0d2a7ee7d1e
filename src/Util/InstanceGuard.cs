using System;
using System.Threading;

namespace Bradenix.Util
{
    /// <summary>
    /// Lets one instance run per user session. A named mutex marks the running instance; a later
    /// instance signals a named event instead, and the running one raises ActivationRequired.
    /// </summary>
    public class InstanceGuard : IInstanceGuard
    {
        private const string MutexName = "Bradenix.InstanceGuard";
        private const string ActivationEventName = "Bradenix.InstanceGuard.Activation";

        private Mutex _mutex;
        private EventWaitHandle _activationEvent;

        public event EventHandler ActivationRequired;

        /// <summary>
        /// True when this is the only instance. False when another one runs, which is then asked
        /// to come forward.
        /// </summary>
        public bool TryClaim()
        {
            _mutex = new Mutex(true, MutexName, out var createdNew);
            _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
            if (!createdNew)
            {
                _activationEvent.Set();
                return false;
            }

            ThreadPool.RegisterWaitForSingleObject(_activationEvent,
                (state, timedOut) => ActivationRequired?.Invoke(this, EventArgs.Empty), null, Timeout.Infinite, false);
            return true;
        }
    }
}
