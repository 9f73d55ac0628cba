// Stand-in for the maker's update-server client library (see README.md): not the real library.
using System;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// The update server's answer cannot be read.
    /// </summary>
    public class UnknownSesuException : Exception
    {
        public UnknownSesuException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
