// Stands in for FirebaseAuthentication.net and the sign-in service behind it: the accounts
// (e-mail, password and a token that stays the same) live in auth-users.json in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Firebase.Auth
{
    public class FirebaseConfig
    {
        public FirebaseConfig(string apiKey) { ApiKey = apiKey; }
        public string ApiKey { get; }
    }

    public class FirebaseAuth { }

    public class FirebaseAuthLink : FirebaseAuth
    {
        /// <summary>
        /// This link holds only the token, which never expires, while the library's link also
        /// carries the user, a refresh token and an expiry.
        /// </summary>
        internal FirebaseAuthLink(string token) { FirebaseToken = token; }
        public string FirebaseToken { get; }
    }

    public class FirebaseAuthException : Exception
    {
        /// <summary>
        /// Only a message is kept, whereas the library's exception also carries a Reason value that
        /// callers can test.
        /// </summary>
        public FirebaseAuthException(string message) : base(message) { }
    }

    public class FirebaseAuthProvider : IDisposable
    {
        static readonly object Gate = new object();

        class Account { public string Password; public string Token; }

        /// <summary>
        /// The API key is not used, whereas the real provider sends it with each request.
        /// </summary>
        public FirebaseAuthProvider(FirebaseConfig config) { }

        public Task<FirebaseAuthLink> CreateUserWithEmailAndPasswordAsync(string email, string password) => Accounts(true, all =>
        {
            if (!Regex.IsMatch(email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s.]+$")) throw new FirebaseAuthException("INVALID_EMAIL: the e-mail address is badly formatted.");
            CheckPassword(password);
            if (all.ContainsKey(Key(email))) throw new FirebaseAuthException("EMAIL_EXISTS: the e-mail address is already in use by another account.");
            var account = all[Key(email)] = new Account { Password = password, Token = Guid.NewGuid().ToString("N") };
            return new FirebaseAuthLink(account.Token);
        });

        public Task<FirebaseAuthLink> SignInWithEmailAndPasswordAsync(string email, string password) => Accounts(false, all =>
        {
            var account = Find(all, email);
            if (account.Password != password) throw new FirebaseAuthException("INVALID_PASSWORD: the password is invalid.");
            return new FirebaseAuthLink(account.Token);
        });

        public Task SendPasswordResetEmailAsync(string email) => Accounts(false, all =>
        {
            Find(all, email);
            Console.WriteLine("[E-mail] para " + email + ": redefinição de senha do ZALVEBEX. Siga o link desta mensagem para escolher uma nova senha.");
            return 0;
        });

        public Task<FirebaseAuthLink> ChangeUserPassword(string firebaseToken, string password) => Accounts(true, all =>
        {
            // The same token comes back after a password change, where the real service issues a
            // new one.
            var account = all.Values.FirstOrDefault(a => a.Token == firebaseToken && !string.IsNullOrEmpty(firebaseToken))
                ?? throw new FirebaseAuthException("INVALID_ID_TOKEN: the sign-in is no longer valid; sign in again.");
            CheckPassword(password);
            account.Password = password;
            return new FirebaseAuthLink(account.Token);
        });

        // As with the real provider, whose HTTP client goes with it, a call after Dispose fails.
        bool disposed;
        public void Dispose() => disposed = true;

        static string Key(string email) => (email ?? "").Trim().ToLowerInvariant();

        static Account Find(Dictionary<string, Account> all, string email) =>
            all.TryGetValue(Key(email), out var a) ? a : throw new FirebaseAuthException("EMAIL_NOT_FOUND: there is no account with this e-mail.");

        static void CheckPassword(string password)
        {
            if ((password ?? "").Length < 6) throw new FirebaseAuthException("WEAK_PASSWORD: the password must be 6 characters long or more.");
        }

        // Reads the accounts, runs the work and (for a change) writes them back, under one lock;
        // a refusal comes back as a faulted task.
        Task<T> Accounts<T>(bool write, Func<Dictionary<string, Account>, T> work)
        {
            try
            {
                if (disposed) throw new ObjectDisposedException(nameof(FirebaseAuthProvider));
                lock (Gate)
                {
                    var file = Path.Combine(DataFolder.Get(), "auth-users.json");
                    var all = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, Account>>(File.ReadAllText(file)) : null;
                    all = all ?? new Dictionary<string, Account>();
                    var result = work(all);
                    if (write) File.WriteAllText(file, JsonConvert.SerializeObject(all, Formatting.Indented));
                    return Task.FromResult(result);
                }
            }
            catch (Exception e)
            {
                var failed = new TaskCompletionSource<T>();
                failed.SetException(e);
                return failed.Task;
            }
        }
    }
}
