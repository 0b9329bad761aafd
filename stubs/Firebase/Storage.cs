// Stands in for FirebaseStorage.net and the storage bucket behind it: a file is kept under
// storage/<bucket>/<path> in the data folder, and its download address is its file URL.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Firebase.Storage
{
    public class FirebaseStorageOptions
    {
        public Func<Task<string>> AuthTokenAsyncFactory { get; set; }
    }

    public class FirebaseStorageException : Exception
    {
        public FirebaseStorageException(string message, Exception inner) : base(message, inner) { }
    }

    public class FirebaseStorage
    {
        readonly string bucket;
        readonly FirebaseStorageOptions options;

        public FirebaseStorage(string storageBucket, FirebaseStorageOptions options = null)
        {
            bucket = storageBucket;
            this.options = options;
        }

        public FirebaseStorageReference Child(string name) => new FirebaseStorageReference(options, new[] { bucket }).Child(name);
    }

    public class FirebaseStorageReference
    {
        readonly FirebaseStorageOptions options;
        readonly string[] path;

        internal FirebaseStorageReference(FirebaseStorageOptions options, string[] path) { this.options = options; this.path = path; }

        public FirebaseStorageReference Child(string name) =>
            new FirebaseStorageReference(options, path.Concat((name ?? "").Split('/').Where(s => s.Length > 0)).ToArray());

        // Stores the stream's bytes (from where it stands) and gives the stored file's address.
        public async Task<string> PutAsync(Stream stream)
        {
            try
            {
                if (options?.AuthTokenAsyncFactory != null) await options.AuthTokenAsyncFactory().ConfigureAwait(false);
                var file = Path.Combine(new[] { DataFolder.Get(), "storage" }.Concat(path).ToArray());
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var target = File.Create(file)) await stream.CopyToAsync(target).ConfigureAwait(false);
                return new Uri(file).AbsoluteUri;
            }
            catch (Exception e)
            {
                throw new FirebaseStorageException("Upload failed: " + e.Message, e);
            }
        }
    }
}
