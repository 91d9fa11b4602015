namespace Syranex.Core
{
    /// <summary>
    /// The levels of an operation that a grade covers.
    /// </summary>
    public class LevelRange
    {
        public int FromLevel { get; set; }
        public int ToLevel { get; set; }
        public int Grade { get; set; }
        public string Operation { get; set; }

        public void Init(int fromLevel, int toLevel, int grade, string operation)
        {
            FromLevel = fromLevel;
            ToLevel = toLevel;
            Grade = grade;
            Operation = operation;
        }
    }
}
