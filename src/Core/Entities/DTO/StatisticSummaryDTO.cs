using System.Collections;
using System.Collections.Generic;
using Syranex.Core.Entities.Statistic;
using Syranex.Core.JsonTools;

namespace Syranex.Core.Entities.DTO
{
    /// <summary>
    /// The player's statistics as the server sends them: a summary per grade, the weekly
    /// summaries, the subjects and a summary per operation.
    /// </summary>
    public class StatisticSummaryDTO
    {
        public List<ASummary> Summary { get; set; }
        public List<ASummary> Weekly { get; set; }
        public List<string> Subjects { get; set; }
        public List<SubtopicSummary> Operations { get; set; }

        public void Init(Hashtable summary)
        {
            JsonHelper.Fill(this, summary);
        }
    }
}
