/*
 * A stored record of one answered question, found by id. It ties together the player, question,
 * subtopic, subject and grade.
 */
namespace Syranex.Core.Entities.Statistic
{
    /// <summary>
    /// One answer of a player; answer is 1 when it was correct, 0 when not.
    /// </summary>
    public class StatItem : ADbObject
    {
        public string game { get; set; }
        public int attempts { get; set; }
        /// <summary>
        /// ResetFailedQuestions looks for 0 here to make a question unseen again.
        /// </summary>
        public int answer { get; set; }
        public double date { get; set; }
        public string playerId { get; set; }
        public string mode { get; set; }
        /// <summary>
        /// Matched against QuestionDTO ids by ResetFailedQuestions.
        /// </summary>
        public string questionId { get; set; }
        public string subject { get; set; }
        public string subtopicId { get; set; }
        public int grade { get; set; }
        public SubquestionStatItem[] subquestions { get; set; }
        public float answertime { get; set; }
        public bool hasBeenSaved { get; set; }
        public string platform { get; set; }
    }
}
