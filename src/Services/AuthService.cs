/*
 * Signs a user in through the remote API when it reports being online, and otherwise checks a
 * locally cached user record. A successful online login stores the returned user locally, so a
 * later offline login can check the password against that stored hash. CurrentUser holds the
 * signed-in user from either path until Logout clears it and the API token. Stored hashes are
 * either "pbkdf2:sha256:" prefixed strings or plain SHA-256 hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public class AuthService
    {
        private readonly DatabaseService _db;
        private readonly ApiService _api;

        public User? CurrentUser { get; private set; }

        public AuthService(DatabaseService db, ApiService api)
        {
            _db = db;
            _api = api;
        }

        public async Task<LoginResult> LoginAsync(string username, string password)
        {
            // Try online login first
            if (_api.IsOnline)
            {
                try
                {
                    var result = await _api.LoginAsync(username, password);
                    if (result.Success && result.User != null)
                    {
                        CurrentUser = result.User;
                        _db.UpsertUser(result.User); // Cache for offline
                        return result;
                    }
                    // A failed online result is returned as it is; only an exception from the API
                    // call falls through to the offline check.
                    return result;
                }
                catch { /* fall through to offline */ }
            }

            // Offline login — check local DB
            var user = _db.GetUserByUsername(username);
            if (user == null)
                return new LoginResult { Success = false, Message = "No offline credentials found. Please login while connected to the internet first.", IsOffline = true };

            // The password is checked before IsActive, so the inactive-account message appears
            // only after a correct password.
            if (!VerifyWerkzeugPassword(password, user.PasswordHash))
                return new LoginResult { Success = false, Message = "Incorrect password.", IsOffline = true };

            if (!user.IsActive)
                return new LoginResult { Success = false, Message = "Account is inactive.", IsOffline = true };

            CurrentUser = user;
            _api.SetCredentials(username, password);
            return new LoginResult { Success = true, Message = "Logged in offline.", User = user, IsOffline = true };
        }

        public void Logout()
        {
            CurrentUser = null;
            _api.ClearToken();
        }

        public static bool VerifyWerkzeugPassword(string password, string storedHash)
        {
            try
            {
                if (string.IsNullOrEmpty(storedHash))
                    return false;

                // Newer Werkzeug format: pbkdf2:sha256:iterations$salt$hashhex
                if (storedHash.StartsWith("pbkdf2:sha256:"))
                {
                    // For example, "pbkdf2:sha256:1000$ab$cd" splits into ["1000","ab","cd"]; a
                    // '$' inside the salt or hash gives more than three parts and fails.
                    var parts = storedHash.Substring("pbkdf2:sha256:".Length).Split('$');
                    if (parts.Length != 3) return false;

                    // A non-numeric count makes int.Parse throw, and the outer catch turns that
                    // into false.
                    int iterations = int.Parse(parts[0]);
                    string salt = parts[1];
                    string expectedHash = parts[2];

                    // The salt is used as UTF-8 text, not decoded from any encoding.
                    using var pbkdf2 = new Rfc2898DeriveBytes(
                        Encoding.UTF8.GetBytes(password),
                        Encoding.UTF8.GetBytes(salt),
                        iterations,
                        HashAlgorithmName.SHA256
                    );

                    byte[] derivedBytes = pbkdf2.GetBytes(32);
                    string derived = Convert.ToHexString(derivedBytes).ToLower();

                    // 32 bytes give 64 lowercase hex characters; FixedTimeEquals returns false on
                    // any length or case difference.
                    return CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(derived),
                        Encoding.UTF8.GetBytes(expectedHash)
                    );
                }

                // Fallback: plain SHA256
                using var sha = SHA256.Create();
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
                var hash = Convert.ToHexString(bytes).ToLower();
                // Unlike the PBKDF2 branch, the stored hash is lowercased, so an uppercase stored
                // hex string still matches.
                return hash == storedHash.ToLower();
            }
            catch { return false; }
        }
    }
}
