/*
 * Carries a player id and a subject as strings.
 */
namespace Syranex.Core.Entities.DTO
{
    public class GetSubtopicStatisticDTO
    {
        public string playerId { get; set; }
        public string subject { get; set; }
    }
}
