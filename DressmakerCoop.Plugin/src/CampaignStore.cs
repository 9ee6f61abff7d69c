using System;
using System.IO;

namespace DressmakerCoop.Plugin
{
    /// <summary>
    /// The checkpoint file of a shared campaign. Save writes a temporary file and swaps it in, so
    /// a crash leaves the old or the new copy whole, and the copy it replaced stays as ".bak".
    /// </summary>
    public sealed class CampaignStore
    {
        // Saves come from the session's threads, the replica pool and the main thread.
        private static readonly object gate = new object();

        public CampaignStore(string path) { FilePath = path; }

        public string FilePath { get; }
        public string ErrorLogPath => FilePath + ".error.log";

        /// <summary>
        /// Null when there is no file or it is empty. A file that does not decode throws.
        /// </summary>
        public Snapshot Load()
        {
            lock (gate)
            {
                if (!File.Exists(FilePath)) return null;
                byte[] bytes = File.ReadAllBytes(FilePath);
                return bytes.Length == 0 ? null : Json.Decode<Snapshot>(bytes);
            }
        }

        /// <summary>
        /// Disk faults surface as IOException or UnauthorizedAccessException, with the details
        /// appended to ErrorLogPath.
        /// </summary>
        public void Save(Snapshot state)
        {
            byte[] bytes = Json.Encode(state);
            lock (gate)
            {
                string temporary = FilePath + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                    File.WriteAllBytes(temporary, bytes);
                    if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".bak");
                    else File.Move(temporary, FilePath);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    try { File.AppendAllText(ErrorLogPath, DateTime.UtcNow.ToString("o") + " " + exception + Environment.NewLine); }
                    catch (Exception) { }
                    throw;
                }
            }
        }
    }
}
