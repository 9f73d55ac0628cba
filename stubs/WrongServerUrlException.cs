// Stand-in for the maker's update-server client library (see README.md): not the real library.
using System;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// The update server URL is wrong.
    /// </summary>
    public class WrongServerUrlException : Exception
    {
        public WrongServerUrlException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
