/*
 * Holds a subtopic id and its questions; Init fills them through JsonHelper.Fill, matching reply
 * keys to property names.
 */
using System.Collections;
using Syranex.Core.JsonTools;

namespace Syranex.Core.Entities.DTO
{
    public class SubtopicDTO
    {
        public string id { get; set; }
        public QuestionDTO[] qList { get; set; }

        public void Init(Hashtable subtopic)
        {
            JsonHelper.Fill(this, subtopic);
        }
    }
}
