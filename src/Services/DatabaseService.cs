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
            
            var result = conn.QueryFirstOrDefault(sql, new { username = username });

            if (result == null)
            {
                // 💡 Debug: check whether the user exists at all
                var managerRow = conn.QueryFirstOrDefault("SELECT id, username, role, branch_id FROM users WHERE username = @username", new { username = username });
                if (managerRow != null) System.Diagnostics.Debug.WriteLine($"[DB DEBUG] Manager user found, but is_active is likely NULL or 0: {managerRow}");
                return null;
            }
            return new User 
            { 
                Id = result.id, 
                Username = result.username ?? "", 
                Email = result.email ?? "", 
                FirstName = result.first_name ?? "", 
                LastName = result.last_name ?? "", 
                Role = result.role ?? "", 
                BranchId = result.branch_id ?? branchId, 
                PasswordHash = result.password_hash ?? "", 
                IsActive = (result.is_active ?? 1) == 1
            };
        }

        public int GetUserCount()
        {
            using var conn = GetConnection();
            return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM users");
        }

        public List<string> GetCachedUsernames()
        {
            using var conn = GetConnection();
            return conn.Query("SELECT username, role FROM users")
                       .Select(r => $"{r.username} ({r.role})")
                       .ToList();
        }
    }
}
