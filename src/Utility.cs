using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace LanneRex
{
    public static class Utility
    {
        public static Task OpenUrl(string url) => Launcher.OpenAsync(url);

        /// <summary>
        /// Writes the file, replacing any earlier copy, and opens it with the device's viewer.
        /// </summary>
        public static async Task SaveAndOpenFile(byte[] file, string path)
        {
            File.WriteAllBytes(path, file);
            await Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path) });
        }
    }
}
