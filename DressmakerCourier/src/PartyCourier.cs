using System.IO;

namespace DressmakerCourier
{
    internal static class PartyCourier
    {
        // The bytes go to a temporary file that then takes the file's place, so a crash mid-write
        // leaves the old contents whole.
        public static void WriteAtomically(string path, byte[] data)
        {
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
