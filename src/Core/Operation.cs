/*
 * An operation's names, and how many of its levels are covered out of the total.
 */
namespace Syranex.Core
{
    public class Operation
    {
        public string LocalisedName { get; set; }
        public string EnglishName { get; set; }
        public int LevelsCovered { get; set; }
        public int LevelsTotal { get; set; }
    }
}
