using System.Collections.Generic;
using Syranex.Core.Entities.Questions;

namespace Syranex.Core.Entities.DTO
{
    public class QuestionDTO : ADbObject
    {
        public string subtopicId { get; set; }
        public string templateId { get; set; }
        public int[] values { get; set; }
        public List<Subquestion> sqList { get; set; }
        /// <summary>
        /// The ids of the players who have seen the question.
        /// </summary>
        public List<string> GetPlayerIds { get; set; }
    }
}
