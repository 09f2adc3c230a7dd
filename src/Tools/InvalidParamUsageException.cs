using System;

namespace Citrix.Agent.Tools
{
    /// <summary>
    /// A command-line switch that is unknown, lacks its value or does not fit the execution mode.
    /// </summary>
    public class InvalidParamUsageException : ArgumentException
    {
        public InvalidParamUsageException(string paramName, string message)
            : base(message, paramName)
        {
        }
    }
}
