/*
 * Answer count and percentages of one player in one grade, as the server sends them.
 */
namespace Syranex.Core.Entities.Statistic
{
    public class ASummary
    {
        public string PlayerId { get; set; }
        public int Grade { get; set; }
        public int AnswersCount { get; set; }
        public double CorrectAnswersPercent { get; set; }
        public double FirstAttemptPercent { get; set; }
    }
}
