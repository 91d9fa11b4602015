/*
 * Carries an email address and a language code as strings.
 */
namespace Syranex.Core.Entities.DTO
{
    public class ResetPasswordDTO
    {
        public string email { get; set; }
        public string language { get; set; }
    }
}
