/*
 * Maps the two subjects to their lowercase strings and back; reading ignores case.
 */
using System;

namespace Syranex.Core
{
    public static class Subject
    {
        public enum SubjectType
        {
            Mathematics,
            Programming
        }

        /// <summary>
        /// The string each subject travels under, e.g. "mathematics".
        /// </summary>
        public static string GetStringFromSubjectType(SubjectType subject)
        {
            return subject.ToString().ToLowerInvariant();
        }

        public static SubjectType GetSubjectType(string subject)
        {
            // Enum.Parse throws for null or unknown names, while "PROGRAMMING" reads as
            // Programming.
            return (SubjectType)Enum.Parse(typeof(SubjectType), subject, true);
        }
    }
}
