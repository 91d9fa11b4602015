/*
 * One level of an operation as shown to a player: its stars and its subtopics' statistics.
 */
using System.Collections.Generic;
using Syranex.Core.Entities.Statistic;

namespace Syranex.Core
{
    public class Level
    {
        public int LevelNumber { get; set; }
        public bool Interactable { get; set; }
        public List<SubtopicStatistic> SubtopicStats { get; set; }
        public int Stars { get; set; }
    }
}
