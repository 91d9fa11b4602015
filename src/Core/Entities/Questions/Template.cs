namespace Syranex.Core.Entities.Questions
{
    /// <summary>
    /// How a question is shown: its text, with the question's values put in its {0}, {1} places.
    /// </summary>
    public class Template : ADbObject
    {
        public string text { get; set; }
    }
}
