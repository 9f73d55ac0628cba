using System;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    ///     Custom <see cref="EventArgs" /> that accompanies the event
    ///     <see cref="UpdateManager.EndOfUpdateValidityCheck" />. Contains the result of the
    ///     download package validity check in <see cref="IsUpdateStillValid" />. If <c>false</c>, the update is no longer
    ///     valid and the software should not be installed.
    /// </summary>
    public class EndUpdateValidityCheckEventArgs : EventArgs
    {
        private bool _isUpdateStillValid;

        public EndUpdateValidityCheckEventArgs(bool isUpdateStillValid)
        {
            SetIsUpdateStillValid(isUpdateStillValid);
        }

        public bool IsUpdateStillValid => _isUpdateStillValid;

        private void SetIsUpdateStillValid(bool isUpdateStillValid)
        {
            _isUpdateStillValid = isUpdateStillValid;
        }
    }
}
