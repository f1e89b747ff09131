using System;

namespace PowerGuiVsx.Core
{
    /// <summary>
    /// Raised when the editor program's installation cannot be used.
    /// </summary>
    public class PowerGuiInstallationException : Exception
    {
        public PowerGuiInstallationException(string message) : base(message)
        {
        }
    }
}
