using System.Collections.Generic;

namespace Syranex.Core.Entities.Statistic
{
    /// <summary>
    /// An operation's summary: its levels, its subtopics' statistics and its level ranges in the
    /// other grades.
    /// </summary>
    public class SubtopicSummary
    {
        public string EnglishName { get; set; }
        public int TotalLevelsCount { get; set; }
        public int LevelsCovered { get; set; }
        public List<SubtopicStatistic> SubtopicStatistics { get; set; }
        public List<LevelRange> LevelRanges { get; set; }
    }
}
