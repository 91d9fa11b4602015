// Stand-in for the embedded object database (not the real library): license setup, which accepts any key.
namespace Sqo
{
    public static class SiaqodbConfigurator
    {
        public static void SetLicense(string key)
        {
        }
    }
}
