using System.Reflection;

namespace CompanionService.Library
{
    /// <summary>
    /// Version of this library.
    /// </summary>
    public static class ModuleInfo
    {
        /// <summary>
        /// Dotted version "a.b.c.d".
        /// </summary>
        public static string FullVersion
        {
            get { return typeof(ModuleInfo).Assembly.GetName().Version.ToString(); }
        }

        public static string LongVersion
        {
            get { return string.Format("{0} v{1}", typeof(ModuleInfo).Assembly.GetName().Name, FullVersion); }
        }
    }
}
