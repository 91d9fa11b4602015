/*
 * Static logging helpers that format messages and send them to the Unity console. Level-tagged
 * messages are filtered against one shared level set through SetLogLevel. The exception and
 * SyranexError overloads bypass that filter.
 */
namespace Syranex.Sdk.Util
{
    using Syranex.Core;
    using System;
    using UnityEngine;

    public class SyranexLog : MonoBehaviour
    {
        /// <summary>
        /// Shared by all callers; it keeps the enum's default value until SetLogLevel is called.
        /// </summary>
        private static SyranexLogType CurrentLogLevel;

        /// <summary>
        /// Matching ignores case, and null or empty text selects Debug. Any other unrecognized text
        /// leaves the current level unchanged.
        /// </summary>
        public static void SetLogLevel(string loglevel)
        {
            if (string.IsNullOrEmpty(loglevel))
            {
                CurrentLogLevel = SyranexLogType.Debug;
            }
            else if (loglevel.ToLower() == "error")
            {
                CurrentLogLevel = SyranexLogType.Error;
            }
            else if (loglevel.ToLower() == "warning")
            {
                CurrentLogLevel = SyranexLogType.Warning;
            }
            else if (loglevel.ToLower() == "debug")
            {
                CurrentLogLevel = SyranexLogType.Debug;
            }
            else if (loglevel.ToLower() == "verbose")
            {
                CurrentLogLevel = SyranexLogType.Verbose;
            }
        }

        public static void write(string log, SyranexLogType level = SyranexLogType.Debug)
        {
            // A message is dropped when its level compares greater than the current level in enum
            // order. Only levels at or below the current one are written.
            if (CurrentLogLevel < level)
            {
                return;
            }

            // The timestamp uses local time in the current culture's format.
            string errorMessage = string.Format("Syranex SDK | {0} | {1} | {2} {3}", level.ToString(), DateTime.Now.ToString(), log, Environment.NewLine);

            // Error and Warning map to their own console methods; every other level goes to
            // Debug.Log.
            if (level == SyranexLogType.Error)
            {
                Debug.LogError(errorMessage);
            }
            else if (level == SyranexLogType.Warning)
            {
                Debug.LogWarning(errorMessage);
            }
            else
            {
                Debug.Log(errorMessage);
            }
        }

        /// <summary>
        /// Exceptions and SyranexError messages are written whatever the current log level is.
        /// </summary>
        public static void write(Exception ex)
        {
            Debug.LogException(ex);
        }

        public static void write(SyranexError error)
        {
            // The line joins the local timestamp, message, details and stack trace. ToString is
            // called on ErrorStackTrace, so it must be set.
            string errorMessage = string.Format("SyranexError| {0} | {1} | {2} | {3}", DateTime.Now.ToString(), error.ErrorMessage, error.ErrorDetails, error.ErrorStackTrace.ToString());

            Debug.LogError(errorMessage);
        }
    }
}
