// Stand-in for the camera plugin (Plugin.Media), which no registry serves. The camera is a
// device: taking a photo copies a picture (the file named by the setting LANNEREX_CAMERA_PHOTO,
// else the blank placeholder picture built into this assembly) into the app's documents folder
// under Directory/Name and returns that file.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        public bool IsCameraAvailable { get; private set; }
        public bool IsTakePhotoSupported { get; private set; }

        public Task<bool> Initialize()
        {
            IsCameraAvailable = true;
            IsTakePhotoSupported = true;
            return Task.FromResult(true);
        }

        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), options.Directory ?? string.Empty);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, options.Name ?? $"{Guid.NewGuid()}.jpg");
            var source = Environment.GetEnvironmentVariable("LANNEREX_CAMERA_PHOTO");
            using (var input = string.IsNullOrEmpty(source)
                ? typeof(CrossMedia).Assembly.GetManifestResourceStream("placeholder.png")
                : File.OpenRead(source))
            using (var output = File.Create(path))
            {
                await input.CopyToAsync(output, 81920, token);
            }
            return new MediaFile(path);
        }
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; }
        public bool SaveMetaData { get; set; }
    }

    public class MediaPermissionException : Exception
    {
        public MediaPermissionException(string message) : base(message)
        {
        }
    }
}
