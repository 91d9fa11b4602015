/*
 * Carries a player's profile and device details as strings, plus the grade as a number.
 * JsonHelper.ToHashtable keeps each property under its own name.
 */
namespace Syranex.Core.Entities.DTO
{
    public class UpdatePlayerDTO
    {
        public string gender { get; set; }
        public int grade { get; set; }
        public string playerId { get; set; }
        public string userId { get; set; }
        public string username { get; set; }
        public string language { get; set; }
        public string deviceId { get; set; }
        public string token { get; set; }
        public string mobileVersion { get; set; }
        public string defaultSubtopicId { get; set; }
        public string game { get; set; }
        public string subject { get; set; }
        public string timeZone { get; set; }
        public string deviceModel { get; set; }
    }
}
