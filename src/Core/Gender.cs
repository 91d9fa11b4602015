using System;

namespace Syranex.Core
{
    public static class Gender
    {
        public enum GenderType
        {
            NotSet,
            Male,
            Female
        }

        /// <summary>
        /// The string each gender travels under: "male", "female", and "" for NotSet.
        /// </summary>
        public static string GetStringFromGenderType(GenderType gender)
        {
            return gender == GenderType.NotSet ? "" : gender.ToString().ToLowerInvariant();
        }

        public static GenderType GetGenderType(string gender)
        {
            return string.IsNullOrEmpty(gender) ? GenderType.NotSet : (GenderType)Enum.Parse(typeof(GenderType), gender, true);
        }
    }
}
