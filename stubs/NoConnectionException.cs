// Stand-in for the maker's update-server client library (see README.md): not the real library.
using System;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// The update server cannot be reached.
    /// </summary>
    public class NoConnectionException : Exception
    {
        public NoConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
