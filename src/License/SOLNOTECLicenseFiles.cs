using System.Diagnostics;
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// The assembly's version text, empty when it has none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// A development build is one compiled for debugging.
        /// </summary>
        public static bool isDevelopment()
        {
            return typeof(SOLNOTECLicenseFiles).Assembly.GetCustomAttribute<DebuggableAttribute>()?.IsJITTrackingEnabled == true;
        }
    }
}
