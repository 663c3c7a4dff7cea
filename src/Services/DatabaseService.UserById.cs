/*
 * Looks up one user by numeric id with a parameterized Dapper query and maps the dynamic row into
 * a User.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        // Returns the user row decoded into a User model, or null when not found.
        public User? GetUserById(int id)
        {
            // Zero or negative ids return null before any connection is opened.
            if (id <= 0) return null;
            using var conn = GetConnection();
            // Any exception from the query or the mapping also yields null, the same as a missing
            // user.
            try
            {
                // Dapper gives back the first matching row as a dynamic object, or null when no
                // row matches.
                var row = conn.QueryFirstOrDefault("SELECT * FROM users WHERE id = @id", new { id = id });
                if (row == null) return null;

                // Null text columns become empty strings, so the returned User holds no null names
                // or role.
                return new User
                {
                    Id = (int)row.id,
                    Username = (string?)row.username ?? "",
                    FirstName = (string?)row.first_name ?? "",
                    LastName = (string?)row.last_name ?? "",
                    Role = (string?)row.role ?? ""
                };
            }
            catch { return null; }
        }
    }
}
