/*
 * A stored player, found by its inherited id.
 */
namespace Syranex.Core.Entities
{
    public class Player : ADbObject
    {
        public string UserId { get; set; }
        public string Nickname { get; set; }
        public int Grade { get; set; }
        public Gender.GenderType Gender { get; set; }
        public Subject.SubjectType Subject { get; set; }
        /// <summary>
        /// The subtopic being served; a null or unknown id falls back to the first non-tutorial
        /// subtopic.
        /// </summary>
        public string subtopicId { get; set; }
    }
}
