/*
 * Names four log levels, with Error first and Verbose last.
 */
namespace Syranex.Sdk.Util
{
    public enum SyranexLogType
    {
        Error,
        Warning,
        Debug,
        Verbose,
    }
}
