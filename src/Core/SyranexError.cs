using System.Diagnostics;
using Syranex.Sdk.Util;

namespace Syranex.Core
{
    public class SyranexError
    {
        public string ErrorMessage { get; set; }
        public string ErrorDetails { get; set; }
        public StackTrace ErrorStackTrace { get; set; }

        /// <summary>
        /// Builds the error and, when log is true, writes it; it never throws, the callers throw
        /// their own exception after it or go on.
        /// </summary>
        public static void ThrowSyranexError(string message, string details, StackTrace stackTrace, bool log)
        {
            SyranexError error = new SyranexError() { ErrorMessage = message, ErrorDetails = details, ErrorStackTrace = stackTrace };
            if (log)
            {
                SyranexLog.write(error);
            }
        }
    }
}
