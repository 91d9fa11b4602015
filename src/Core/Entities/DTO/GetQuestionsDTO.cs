/*
 * Request fields for one subtopic's questions in a language, subject and grade.
 */
namespace Syranex.Core.Entities.DTO
{
    public class GetQuestionsDTO
    {
        public string language { get; set; }
        public string subject { get; set; }
        public int grade { get; set; }
        public string subtopicId { get; set; }
    }
}
