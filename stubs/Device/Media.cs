// Stands in for Xam.Plugin.Media (camera and gallery): both hand back the image file named by
// ZALVEBEX_PHOTO; when it is unset they give null, as when the person cancels.
using System.IO;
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
        public Task<bool> Initialize() => Task.FromResult(true);
        public bool IsTakePhotoSupported => true;
        public bool IsCameraAvailable => true;
        public bool IsPickPhotoSupported => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Task.FromResult(Photo());
        public Task<MediaFile> PickPhotoAsync() => Task.FromResult(Photo());

        static MediaFile Photo()
        {
            var path = Xamarin.Essentials.Settings.Get("ZALVEBEX_PHOTO");
            return path == null ? null : new MediaFile(path);
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Full }

    public class StoreCameraMediaOptions
    {
        public bool SaveToAlbum { get; set; }
        public bool AllowCropping { get; set; }
        public int CompressionQuality { get; set; }
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile : System.IDisposable
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }

        // A fresh stream on each call.
        public Stream GetStream() => File.OpenRead(Path);

        // Nothing is held between calls.
        public void Dispose() { }
    }
}
