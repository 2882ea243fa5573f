/*
 * Finds the control system's version by sending the console "ver" command and parsing the reply.
 * The parsed version and its major and minor numbers are cached once found. There are at most
 * three attempts over the life of the process; after that, callers get an empty version and
 * atLeast returns its unknown default. zSync serialises every read and query.
 */
using System;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
    #region Subscriptions
        public static Action<string> onConsole;

        public static Action<string, Exception> onException;
    #endregion

    #region Attributes
        private static readonly object zSync = new object();
        private static int zMajor;
        private static int zMinor;
        /// <summary>
        /// Counts every attempt, successful or not, and is never reset.
        /// </summary>
        private static int zAttempts;
        private static string zVersion = string.Empty;
    #endregion

    #region Methods
        public static string version()
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.version()");

            lock (zSync)
            {
                readVersion();
                return zVersion;
            }
        }

        /// <summary>
        /// With version 2.8.x, atLeast(2, 7) is true and atLeast(3, 0) is false. While the version
        /// is unknown, the caller's unknown value is returned.
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.isHigher({major}, {minor})");

            lock (zSync)
            {
                readVersion();
                if (zVersion == string.Empty) { return unknown; }

                return zMajor > major || (zMajor == major && zMinor >= minor);
            }
        }

        private static void readVersion()
        {
            // Once a version is cached, or three attempts have been used, no further console
            // commands are sent.
            if (zVersion != string.Empty || zAttempts >= 3) { return; }
            zAttempts++;

            onConsole?.Invoke($"SOLNOTECHomeVersion.readVersion() -> Attempt: {zAttempts}");
            try
            {
                string stResponse = string.Empty;
                // The command's return value is only logged. Whether the reply parses decides
                // success.
                bool isValid = CrestronConsole.SendControlSystemCommand("ver", ref stResponse);
                Match version = parseVersion(stResponse);
                onConsole?.Invoke($"SOLNOTECHomeVersion.readVersion() -> Valid: {isValid}, Matched: {version.Success}");
                if (!version.Success) { return; }

                // Group 1 holds the full x.y.z text, group 2 the major number and group 3 the
                // minor number.
                zMajor = int.Parse(version.Groups[2].Value);
                zMinor = int.Parse(version.Groups[3].Value);
                zVersion = version.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke($"SOLNOTECHomeVersion.readVersion()", e);
            }
        }

        /// <summary>
        /// Tries the app tag first and then the OS tag, and the first match wins. Each tag must be
        /// followed by whitespace and a three-part dotted number. Returns a failed match when
        /// neither tag is found, and treats a null reply as empty.
        /// </summary>
        private static Match parseVersion(string stVersions)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.parseVersion()");
            Match match = Match.Empty;

            foreach (string tag in new[] { kLanguage._appTag, kLanguage._osTag })
            {
                match = Regex.Match(stVersions ?? string.Empty, Regex.Escape(tag) + @"\s+((\d+)\.(\d+)\.\d+)");
                if (match.Success) { break; }
            }

            return match;
        }
    #endregion
    }
}
