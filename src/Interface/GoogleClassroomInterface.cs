/*
 * Declares an empty MonoInterface-based class with no members of its own.
 */
namespace Syranex.Sdk.Interface
{
    public class GoogleClassroomInterface : MonoInterface<GoogleClassroomInterface>
    {
    }
}
