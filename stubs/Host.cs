// Stand-in for iiko Front and its licence server, which always refuses.
using System;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace Resto.Front.Host
{
    public static class Host
    {
        public static int Main(string[] args)
        {
            var type = Assembly.LoadFrom(args[0]).GetTypes().First(typeof(IFrontPlugin).IsAssignableFrom);
            var moduleId = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
            if (LicenseServer.IsLicensed(moduleId))
            {
                return 0;
            }

            Console.WriteLine($"Module {moduleId} of {type} is not licensed: the plugin is not loaded.");
            return 1;
        }
    }

    public static class LicenseServer
    {
        public static bool IsLicensed(int moduleId) => false;
    }
}
