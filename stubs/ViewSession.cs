// Stand-in for Awesome.Iiko.ViewSession, which hosts the plugin's windows in iiko Front.
namespace Awesome.Iiko.ViewSession
{
    public static class ViewSession
    {
        public static void Initialize() { }

        public static void Shutdown() { }
    }
}
