/*
 * Reports that the update check started or stopped, together with a CheckForUpdatesResult. Both
 * flags and the result are fixed by the constructor through private setters and cannot change
 * afterwards. The flags are independent, so both or neither may be set.
 */
using System;

namespace JaldeMex.SoftwareUpdate
{
    public class StartOrStopCheckForUpdatesEventArgs : EventArgs
    {
        private bool _wasStarted;

        private bool _wasStopped;

        private CheckForUpdatesResult _result;        

        public StartOrStopCheckForUpdatesEventArgs(bool wasStarted, bool wasStopped, CheckForUpdatesResult result)
        {
            SetWasStarted(wasStarted);
            SetWasStopped(wasStopped);
            SetResult(result);
        }

        public bool WasStarted => _wasStarted;

        private void SetWasStarted(bool wasStarted)
        {
            _wasStarted = wasStarted;
        }

        public bool WasStopped => _wasStopped;

        private void SetWasStopped(bool wasStopped)
        {
            _wasStopped = wasStopped;
        }

        public CheckForUpdatesResult Result => _result;

        private void SetResult(CheckForUpdatesResult result)
        {
            _result = result;
        }
    }
}
