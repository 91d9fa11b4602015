/*
 * One subtopic's answer count and correct percentage for a player in a grade; Level.SubtopicStats
 * lists these per level.
 */
namespace Syranex.Core.Entities.Statistic
{
    public class SubtopicStatistic
    {
        public string Id { get; set; }
        public string PlayerId { get; set; }
        public int Grade { get; set; }
        public string EnglishName { get; set; }
        public string LocalisedName { get; set; }
        public int AnswersCount { get; set; }
        public double CorrectAnswersPercent { get; set; }
    }
}
