/*
 * Declares result codes for an update check, and combinable flags choosing which kinds of update
 * the user is told about.
 */
using System;

namespace JaldeMex.SoftwareUpdate
{
    public enum CheckForUpdatesResult
    {
        Undefined = -1,
        Succeeded,
        NoConnection,
        WrongServerUrl,
        UnexpectedError,
        NoSuchCollectionFncError,
    };

    /// <summary>
    /// Each value is a distinct power of two, so kinds combine with bitwise OR; zero means no flag
    /// is set.
    /// </summary>
    [Flags]
    public enum InformOnUpdateKind
    {
        DoNotInform = 0,
        InformOnNewCritical = 1,
        InformOnAvailableCritical = 2,
        InformOnNewNormal = 4,
    };

}
