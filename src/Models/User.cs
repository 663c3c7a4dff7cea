/*
 * Staff account cached from the server; SyncService replaces the local set and counts the MANAGER,
 * HQ and SUPER_ADMIN roles as managers.
 */
namespace TelsaBex.Models;

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    /// <summary>
    /// Falls back to Username when FirstName is empty.
    /// </summary>
    public string FullName => string.IsNullOrEmpty(FirstName) ? Username : $"{FirstName} {LastName}".Trim();
    public string Email { get; set; } = "";
    public string KraPin { get; set; } = "";
    public string Role { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Token { get; set; } = "";
    public int BranchId { get; set; }
    public bool IsActive { get; set; }
}
