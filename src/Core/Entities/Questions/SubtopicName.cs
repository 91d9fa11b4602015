/*
 * Names of a subtopic or operation; stOrder sorts subtopics within a level.
 */
namespace Syranex.Core.Entities.Questions
{
    public class SubtopicName
    {
        public string englishName { get; set; }
        public string localisedName { get; set; }
        public int stOrder { get; set; }
    }
}
