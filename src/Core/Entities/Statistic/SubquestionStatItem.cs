/*
 * One subquestion's record: the player's answer beside the right answer, and the time taken.
 */
namespace Syranex.Core.Entities.Statistic
{
    public class SubquestionStatItem
    {
        public int qnum { get; set; }
        public int useranswer { get; set; }
        public int answer { get; set; }
        public float answertime { get; set; }
    }
}
