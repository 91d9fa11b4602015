/*
 * Stored statistics of one player in one grade, found by the inherited id. It holds totals, weekly
 * summaries, subjects and a summary per operation.
 */
using System.Collections.Generic;

namespace Syranex.Core.Entities.Statistic
{
    public class Summary : ADbObject
    {
        public string PlayerId { get; set; }
        public int Grade { get; set; }
        public int QuestionsAnswered { get; set; }
        public double CorrectPercent { get; set; }
        public double FirstAttemptPercent { get; set; }
        public ASummary[] Weekly { get; set; }
        public List<string> Subjects { get; set; }
        public List<SubtopicSummary> Operations { get; set; }
    }
}
