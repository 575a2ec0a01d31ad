// Stand-in for the vendor's licence server, which can't be had here. It always refuses, so the
// licence check stays in force: no key is accepted.
namespace MelvoRio
{
    public static class LicenceServer
    {
        public static bool check(string key)
        {
            return false;
        }
    }
}
