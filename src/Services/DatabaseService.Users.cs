/*
 * Reads and writes the users table through Dapper, with each method opening its own connection
 * from GetConnection. Manager lookups accept only the MANAGER, HQ and SUPER_ADMIN roles and treat
 * a NULL is_active as active. UpsertUser inserts or replaces rows, and SeedDefaultAdmin uses it to
 * add one hashed SUPER_ADMIN account, but only when GetUserCount finds the table empty. After
 * ClearUsers, the next SeedDefaultAdmin call seeds again.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using System.Collections.Generic;
using WinFormsApp = System.Windows.Forms.Application;
using TelsaBex.Models;
using System.Security.Cryptography;
using System.Linq; 

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        // 🕵️‍♀️ Manager Finder (active users with a manager-level role)
        public User? GetManagerUser(string username, int branchId)
        {
            using var conn = GetConnection();
            
            // 🐛 Exact username match; a NULL is_active counts as active
            var sql = @"SELECT * FROM users 
                  WHERE username = @username 
                  AND role IN ('MANAGER', 'HQ', 'SUPER_ADMIN')
                  AND (is_active = 1 OR is_active IS NULL)"; 
            
            // The query does not filter on branchId. Because username is UNIQUE in the schema, at
            // most one row can match, and the dynamic result lets NULL columns be handled below.
            var result = conn.QueryFirstOrDefault(sql, new { username = username });

            // A null result means there is no active manager-level row. The second query only
            // writes a debug trace when the username exists under another role or flag, and the
            // caller gets null either way.
            if (result == null)
            {
                // 💡 Debug: check whether the user exists at all
                var managerRow = conn.QueryFirstOrDefault("SELECT id, username, role, branch_id FROM users WHERE username = @username", new { username = username });
                if (managerRow != null) System.Diagnostics.Debug.WriteLine($"[DB DEBUG] Manager user found, but is_active is likely NULL or 0: {managerRow}");
                return null;
            }
            // NULL columns fall back to defaults: branch_id takes the branchId argument (NULL with
            // branchId 3 gives 3), text fields become empty strings, and a NULL is_active counts
            // as 1, so IsActive is true.
            return new User 
            { 
                Id = (int)result.id, 
                Username = result.username ?? "", 
                Email = result.email ?? "", 
                FirstName = result.first_name ?? "", 
                LastName = result.last_name ?? "", 
                Role = result.role ?? "", 
                BranchId = (int)(result.branch_id ?? branchId), 
                PasswordHash = result.password_hash ?? "", 
                IsActive = (result.is_active ?? 1) == 1
            };
        }

        public int GetUserCount()
        {
            using var conn = GetConnection();
            return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM users");
        }

        public List<string> GetManagerPasswordHashes()
        {
            using var conn = GetConnection();
            // COALESCE excludes both NULL and empty hashes, so the list holds only usable hashes
            // and may be empty.
            return conn.Query<string>(@"SELECT password_hash FROM users
                  WHERE role IN ('MANAGER', 'HQ', 'SUPER_ADMIN')
                  AND (is_active = 1 OR is_active IS NULL)
                  AND COALESCE(password_hash, '') <> ''").ToList();
        }

        // Insert or replace by id/username; an empty incoming hash keeps the stored one (offline login needs it)
        public void UpsertUser(User user)
        {
            using var conn = GetConnection();
            // An empty incoming hash is replaced by the one stored under the same username, and ''
            // is written if none is stored.
            var hash = !string.IsNullOrEmpty(user.PasswordHash) ? user.PasswordHash
                : conn.ExecuteScalar<string>("SELECT password_hash FROM users WHERE username = @Username", new { user.Username }) ?? "";
            // INSERT OR REPLACE deletes any row that clashes on id or on the unique username, then
            // inserts, so every column is rewritten. last_updated is stored as a UTC round-trip
            // string.
            conn.Execute(@"INSERT OR REPLACE INTO users
                (id, username, email, first_name, last_name, role, branch_id, password_hash, is_active, last_updated)
                VALUES (@Id, @Username, @Email, @FirstName, @LastName, @Role, @BranchId, @PasswordHash, @IsActive, @LastUpdated)",
                new
                {
                    user.Id,
                    user.Username,
                    user.Email,
                    user.FirstName,
                    user.LastName,
                    user.Role,
                    user.BranchId,
                    PasswordHash = hash,
                    IsActive = user.IsActive ? 1 : 0,
                    LastUpdated = DateTime.UtcNow.ToString("O")
                });
        }

        public void ClearUsers()
        {
            using var conn = GetConnection();
            conn.Execute("DELETE FROM users");
        }

        // First start: admin/admin (werkzeug pbkdf2:sha256 with a random salt, as the server's users are stored and AuthService.VerifyWerkzeugPassword checks) in the demo branch
        public void SeedDefaultAdmin()
        {
            if (GetUserCount() > 0) return;
            var saltBytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(saltBytes);
            // Eight random bytes become a 16-character hex salt. The UTF-8 bytes of that hex text,
            // not the raw bytes, feed PBKDF2.
            var salt = string.Concat(saltBytes.Select(b => b.ToString("x2")));
            using var pbkdf2 = new Rfc2898DeriveBytes(System.Text.Encoding.UTF8.GetBytes("admin"), System.Text.Encoding.UTF8.GetBytes(salt), 20000, HashAlgorithmName.SHA256);
            // The stored form is the method prefix, then the salt, then the 32 derived bytes as 64
            // hex characters, joined by '$'. The 20000 in the prefix must match the iteration
            // count used above.
            var hash = "pbkdf2:sha256:20000$" + salt + "$" + string.Concat(pbkdf2.GetBytes(32).Select(b => b.ToString("x2")));
            UpsertUser(new User { Id = 1, Username = "admin", FirstName = "Admin", Role = "SUPER_ADMIN", BranchId = 10, PasswordHash = hash, IsActive = true });
        }

        public List<string> GetCachedUsernames()
        {
            using var conn = GetConnection();
            // Each row becomes "username (role)", for example "admin (SUPER_ADMIN)". A NULL role
            // leaves empty parentheses.
            return conn.Query("SELECT username, role FROM users")
                       .Select(r => $"{r.username} ({r.role})")
                       .ToList();
        }
    }
}
