using System;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Custom <see cref="EventArgs"/> that accompanies the event <see cref="UpdateManager.SwuInformedBeforeInstallationOfUpdate"/>. Contains the reason (<see cref="InformOnUpdateKind"/>) why 
    /// the event was raised.
    /// </summary>
    public class InformOnUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// The reason is fixed at construction and cannot change afterwards.
        /// </summary>
        private readonly InformOnUpdateKind _kind;

        public InformOnUpdateEventArgs(InformOnUpdateKind kind)
        {
            _kind = kind;
        }

        public InformOnUpdateKind Kind
        {
            get { return _kind; }
        }
    }
}
