/*
 * A stored session rule with durations and a play-button flag, found by id.
 */
using Syranex.Core.Entities;

namespace Syranex.Core
{
    public class SessionRule : ADbObject
    {
        public int Duration { get; set; }
        public int MaxSessionTime { get; set; }
        public bool PlayButton { get; set; }
    }
}
