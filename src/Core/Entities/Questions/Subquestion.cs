/*
 * One part of a question; answer holds that part's whole-number answer.
 */
namespace Syranex.Core.Entities.Questions
{
    public class Subquestion
    {
        public int answer { get; set; }
    }
}
