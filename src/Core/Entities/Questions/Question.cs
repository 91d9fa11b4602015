using System.Collections.Generic;

namespace Syranex.Core.Entities.Questions
{
    /// <summary>
    /// What the game is asked: the question's values shown through its template, and the answer
    /// of each subquestion.
    /// </summary>
    public class Question
    {
        public string id { get; set; }
        public string subtopicId { get; set; }
        public int[] values { get; set; }
        public Template template { get; set; }
        public List<Subquestion> sqList { get; set; }
    }
}
