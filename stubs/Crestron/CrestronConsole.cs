// Stand-in for the Crestron SDK (Crestron.SimplSharp): the processor's console, as far as the driver uses it.
namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>
        /// The platform version that "ver" reports, as a processor would; null reports none.
        /// </summary>
        public static string Version;

        public static void PrintLine(string message)
        {
            System.Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command != "ver")
            {
                response = $"Bad or Incomplete Command: {command}";
                return false;
            }

            response = "Control System Cntrl Eng" + (Version == null ? string.Empty : $"\r\nCrestron Home {Version}");
            return true;
        }
    }
}
