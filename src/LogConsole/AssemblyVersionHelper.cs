using System.Reflection;

namespace LogConsole
{
    public static class AssemblyVersionHelper
    {
        /// <summary>
        /// The entry assembly's name and version, such as "SqlScripterCmd 1.0.0.0".
        /// </summary>
        public static string GetVersionBanner()
        {
            var name = Assembly.GetEntryAssembly().GetName();
            return name.Name + " " + name.Version;
        }
    }
}
