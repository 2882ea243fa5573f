using System.IO;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        /// <summary>
        /// Writes the whole content beside the file first and then puts it in place, so no reader
        /// sees half of it.
        /// </summary>
        public static void WriteAtomic(string directory, string name, string content)
        {
            string path = Path.Combine(directory, name);
            string temporary = path + ".tmp";

            File.WriteAllText(temporary, content);
            if (File.Exists(path)) { File.Replace(temporary, path, null); }
            else { File.Move(temporary, path); }
        }
    }
}
