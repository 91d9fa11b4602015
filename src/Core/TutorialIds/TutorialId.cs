namespace Syranex.Core.TutorialIds
{
    /// <summary>
    /// The tutorials that tutorial subtopics name; None when there is none.
    /// </summary>
    public enum TutorialId
    {
        None,
        Addition
    }
}
