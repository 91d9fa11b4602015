/*
 * A stored user account with its credentials and language.
 */
namespace Syranex.Core.Entities
{
    public class User : ADbObject
    {
        public enum RegistrationStatus
        {
            /// <summary>
            /// Registered is 0, the default, so a User created without setting anonymous counts as
            /// registered.
            /// </summary>
            Registered = 0,
            SkippedSignup = 1
        }

        public string Email { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }
        public RegistrationStatus anonymous { get; set; }
    }
}
