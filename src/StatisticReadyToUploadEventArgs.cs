using System;
using System.Collections.Generic;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Custom <see cref="EventArgs"/> that accompanies the event <see cref="UpdateManager.StatisticReadyToUpload"/>.
    /// </summary>
    public class StatisticReadyToUploadEventArgs : EventArgs
    {
        private int _numCyclicChecksTotal;

        private int _numCyclicChecksFailed;

        private List<string> _hiddenUpdateIds;

        public StatisticReadyToUploadEventArgs(int numCyclicChecksTotal, int numCyclicChecksFailed, List<string> hiddenUpdateIds)
        {
            SetNumCyclicChecksTotal(numCyclicChecksTotal);
            SetNumCyclicChecksFailed(numCyclicChecksFailed);
            SetHiddenUpdateIds(hiddenUpdateIds);
        }

        /// <summary>
        /// Total number of cyclic checks of available updates since uploading history.
        /// </summary>
        public int NumCyclicChecksTotal
        {
            get { return _numCyclicChecksTotal; }
        }

        private void SetNumCyclicChecksTotal(int numCyclicChecksTotal)
        {
            _numCyclicChecksTotal = numCyclicChecksTotal;
        }

        /// <summary>
        /// Number of failed cyclic checks since uploading history.
        /// </summary>
        public int NumCyclicChecksFailed
        {
            get { return _numCyclicChecksFailed; }
        }

        private void SetNumCyclicChecksFailed(int numCyclicChecksFailed)
        {
            _numCyclicChecksFailed = numCyclicChecksFailed;
        }

        /// <summary>
        /// Update IDs that are hidden by the user.
        /// </summary>
        public List<string> HiddenUpdateIds
        {
            get { return _hiddenUpdateIds; }
        }

        private void SetHiddenUpdateIds(List<string> value)
        {
            _hiddenUpdateIds = value;
        }
    }
}
