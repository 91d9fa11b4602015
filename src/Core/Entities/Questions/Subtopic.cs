using System.Collections;
using Syranex.Core.Entities.DTO;
using Syranex.Core.JsonTools;

namespace Syranex.Core.Entities.Questions
{
    public class Subtopic : ADbObject
    {
        public int level { get; set; }
        public bool tutorial { get; set; }
        /// <summary>
        /// The tutorial a tutorial subtopic shows, as a TutorialId name.
        /// </summary>
        public string tutorialId { get; set; }
        public SubtopicName subtopic { get; set; }
        public SubtopicName operation { get; set; }
        public Template[] templates { get; set; }
        public QuestionDTO[] qList { get; set; }

        /// <summary>
        /// Reads a subtopic of a reply; its questions are tied to it by their subtopicId.
        /// </summary>
        public void Init(Hashtable subtopic)
        {
            JsonHelper.Fill(this, subtopic);
            if (qList != null)
            {
                foreach (QuestionDTO question in qList)
                {
                    question.subtopicId = id;
                }
            }
        }
    }
}
