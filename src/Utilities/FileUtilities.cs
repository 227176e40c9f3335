namespace Obrotro.LTSRAssistant.Utilities
{
    using System.IO;

    internal static class FileUtilities
    {
        /// <summary>
        /// Creates the directory and its parents unless they exist; an empty path is the current directory.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
