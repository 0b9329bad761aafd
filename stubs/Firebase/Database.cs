// Stands in for FirebaseDatabase.net and the Realtime Database behind it: one JSON tree per
// database URL, kept in a file in the data folder (ZALVEBEX_DATA). No network is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Firebase.Database.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public class FirebaseOptions
    {
        // Awaited before every request; when it throws, the request fails.
        public Func<Task<string>> AuthTokenAsyncFactory { get; set; }
    }

    public class FirebaseObject<T>
    {
        public FirebaseObject(string key, T obj) { Key = key; Object = obj; }
        public string Key { get; }
        public T Object { get; }
    }

    public class FirebaseException : Exception
    {
        public FirebaseException(string message, Exception inner) : base(message, inner) { }
    }

    public class FirebaseClient : IDisposable
    {
        internal readonly string Url;
        internal readonly FirebaseOptions Options;

        public FirebaseClient(string baseUrl, FirebaseOptions options = null)
        {
            Url = baseUrl ?? "";
            Options = options ?? new FirebaseOptions();
        }

        public ChildQuery Child(string name) => new ChildQuery(this, new string[0]).Child(name);

        // As with the real client, whose HTTP client goes with it, a request after Dispose fails.
        internal bool Disposed;
        public void Dispose() => Disposed = true;
    }

    internal static class Tree
    {
        static readonly object Gate = new object();
        static long lastTicks;
        internal static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        // Awaits the token, then reads the file, runs the work and (for a change) writes it back,
        // all under one lock. The tree sits in box["r"], so every node has a parent.
        internal static async Task<T> Run<T>(FirebaseClient client, bool write, Func<JObject, T> work)
        {
            try
            {
                if (client.Options.AuthTokenAsyncFactory != null) await client.Options.AuthTokenAsyncFactory().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new FirebaseException("Request refused: no valid sign-in (" + e.Message + ")", e);
            }
            try
            {
                if (client.Disposed) throw new ObjectDisposedException(nameof(FirebaseClient));
                lock (Gate)
                {
                    var file = Path.Combine(DataFolder.Get(), "db-" + Regex.Replace(Regex.Replace(client.Url, "^[a-zA-Z]+://", ""), "[^A-Za-z0-9.-]+", "_").Trim('_', '.') + ".json");
                    var box = new JObject { ["r"] = File.Exists(file) ? Load(file) : null };
                    var result = work(box);
                    if (write) File.WriteAllText(file, (box["r"] ?? JValue.CreateNull()).ToString(Formatting.Indented));
                    return result;
                }
            }
            catch (Exception e) when (!(e is FirebaseException))
            {
                throw new FirebaseException("Firebase request failed: " + e.Message, e);
            }
        }

        static JToken Load(string file)
        {
            using (var reader = new JsonTextReader(File.OpenText(file)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        static bool IsIndex(string key) => Regex.IsMatch(key, "^(0|[1-9][0-9]{0,8})$");

        static bool IsEmpty(JToken t) => t is JObject o ? !o.Properties().Any(p => p.Value.Type != JTokenType.Null)
            : t is JArray a ? !a.Any(v => v.Type != JTokenType.Null) : t == null || t.Type == JTokenType.Null;

        // A child by name; an array's children are its indexes "0", "1", …; JSON null is missing.
        static JToken Get(JToken t, string key)
        {
            var v = t is JObject o ? o[key] : t is JArray a && IsIndex(key) && int.Parse(key) < a.Count ? a[int.Parse(key)] : null;
            return v == null || v.Type == JTokenType.Null ? null : v;
        }

        internal static JToken Find(JObject box, string[] path)
        {
            JToken t = box;
            foreach (var key in path) if ((t = Get(t, key)) == null) return null;
            return t;
        }

        // Sets (or, for null, removes) a child. An array grows by one at its end; a write past
        // that turns it into an object keyed "0", "1", ….
        static void Put(JContainer parent, string key, JToken value)
        {
            if (parent is JArray a)
            {
                int i = IsIndex(key) ? int.Parse(key) : -1;
                if (i >= 0 && i < a.Count || i == a.Count && value != null)
                {
                    if (i == a.Count) a.Add(value); else a[i] = value ?? JValue.CreateNull();
                    while (a.Count > 0 && a.Last.Type == JTokenType.Null) a.RemoveAt(a.Count - 1);
                    return;
                }
                var o = new JObject();
                for (int n = 0; n < a.Count; n++) if (a[n].Type != JTokenType.Null) o[n.ToString()] = a[n];
                a.Replace(o);
                parent = o;
            }
            if (value == null) ((JObject)parent).Remove(key); else ((JObject)parent)[key] = value;
        }

        internal static void Set(JObject box, string[] path, object obj)
        {
            var value = obj == null ? null : JToken.FromObject(obj, Json);
            if (value == null || value.Type == JTokenType.Null) { Remove(box, path, 0); return; }
            JContainer t = box;
            for (int n = 0; n < path.Length - 1; n++)
            {
                if (!(Get(t, path[n]) is JContainer next)) Put(t, path[n], next = new JObject());
                t = next;
            }
            Put(t, path[path.Length - 1], value);
        }

        // Removes the node, then any parent left empty (the service keeps no empty nodes).
        internal static bool Remove(JToken t, string[] path, int i)
        {
            var child = Get(t, path[i]);
            if (child == null) return false;
            if (i == path.Length - 1 || Remove(child, path, i + 1)) Put((JContainer)t, path[i], null);
            return IsEmpty(t);
        }

        // Children in key order: index-like keys by number, then the others by ordinal order.
        internal static IEnumerable<KeyValuePair<string, JToken>> Children(JToken t)
        {
            var all = t is JArray a ? a.Select((v, i) => new KeyValuePair<string, JToken>(i.ToString(), v))
                : t is JObject o ? o.Properties().Select(p => new KeyValuePair<string, JToken>(p.Name, p.Value))
                : Enumerable.Empty<KeyValuePair<string, JToken>>();
            return all.Where(p => p.Value.Type != JTokenType.Null)
                .OrderBy(p => IsIndex(p.Key) ? p.Key.PadLeft(10, '0') : "~" + p.Key, StringComparer.Ordinal);
        }

        // As the real database sends a node: an object whose keys are all indexes, with more than
        // half of the indexes up to the largest one present, comes as an array (null in the gaps).
        internal static JToken AsSent(JToken t)
        {
            if (t is JArray a) return new JArray(a.Select(AsSent));
            if (!(t is JObject o)) return t;
            var keys = o.Properties().Select(p => p.Name).ToList();
            if (keys.Count > 0 && keys.All(IsIndex) && keys.Count * 2 > keys.Max(int.Parse) + 1)
                return new JArray(Enumerable.Range(0, keys.Max(int.Parse) + 1).Select(i => o[i.ToString()] is JToken v ? AsSent(v) : JValue.CreateNull()));
            return new JObject(o.Properties().Select(p => new JProperty(p.Name, AsSent(p.Value))));
        }

        // Unique keys that sort after all earlier ones: "-" and the UTC tick count, 19 digits.
        internal static string NewKey()
        {
            lastTicks = Math.Max(DateTime.UtcNow.Ticks, lastTicks + 1);
            return "-" + lastTicks.ToString("D19");
        }
    }
}

namespace Firebase.Database.Query
{
    public class ChildQuery
    {
        readonly FirebaseClient client;
        readonly string[] path;

        internal ChildQuery(FirebaseClient client, string[] path) { this.client = client; this.path = path; }

        string[] Full(params string[] more) => new[] { "r" }.Concat(path).Concat(more).ToArray();

        public ChildQuery Child(string name) =>
            new ChildQuery(client, path.Concat((name ?? "").Split('/').Where(s => s.Length > 0)).ToArray());

        // Replaces the node with the object as JSON (null removes it).
        public Task PutAsync<T>(T obj) => Tree.Run(client, true, box => { Tree.Set(box, Full(), obj); return 0; });

        // Adds the object under a new key that sorts after the earlier ones.
        public Task<FirebaseObject<T>> PostAsync<T>(T obj) => Tree.Run(client, true, box =>
        {
            var key = Tree.NewKey();
            Tree.Set(box, Full(key), obj);
            return new FirebaseObject<T>(key, obj);
        });

        public Task DeleteAsync() => Tree.Run(client, true, box => Tree.Remove(box, Full(), 0));

        // A missing node is JSON null: null for a class or string, a FirebaseException for a value type.
        public Task<T> OnceSingleAsync<T>() =>
            Tree.Run(client, false, box => Tree.AsSent(Tree.Find(box, Full()) ?? JValue.CreateNull()).ToObject<T>(Tree.Json));

        public Task<IReadOnlyCollection<FirebaseObject<T>>> OnceAsync<T>() =>
            Tree.Run<IReadOnlyCollection<FirebaseObject<T>>>(client, false, box => Tree.Children(Tree.Find(box, Full()))
                .Select(p => new FirebaseObject<T>(p.Key, Tree.AsSent(p.Value).ToObject<T>(Tree.Json))).ToList());
    }
}
