using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.Sqlite;
using TelsaBex.Models;

namespace TelsaBex.Services;

public partial class DatabaseService
{
    // ── Suspended Cart (Transaction Hold) ────────────────────────────────

    /// <summary>
    /// Hold the current cart by serialising it as JSON string into app_settings.
    /// Key = "suspended_cart_{cashierId}" — per-cashier so multiple tills work.
    /// </summary>
    public void SaveSuspendedCart(string cartJson, string cashierId)
    {
        using var conn = GetConnection();
        // There is one suspended cart per cashier, because the key embeds the cashier id.
        // Suspending again overwrites the previous cart for that cashier.
        conn.Execute("""
            INSERT OR REPLACE INTO app_settings (key, value)
            VALUES (@key, @value)
        """, new { key = $"suspended_cart_{cashierId}", value = cartJson });
    }

    public string GetSuspendedCart(string cashierId)
    {
        // Returns an empty string when this cashier has nothing suspended.
        return GetSetting($"suspended_cart_{cashierId}", "");
    }

    public void ClearSuspendedCart(string cashierId)
    {
        using var conn = GetConnection();
        conn.Execute("DELETE FROM app_settings WHERE key = @key",
            new { key = $"suspended_cart_{cashierId}" });
    }

    // ---- Held Carts (multiple named carts) -------------------------------

    /// <summary>Add a cart to the held-carts list with an optional label.</summary>
    public long AddHeldCart(string cashierId, string label, string cartJson, int itemCount, decimal total)
    {
        using var conn = GetConnection();
        // total is stored as a double, and held_at as local time in round-trip format.
        conn.Execute("""
            INSERT INTO held_carts (cashier_id, label, cart_json, item_count, total, held_at)
            VALUES (@cashierId, @label, @cartJson, @itemCount, @total, @heldAt)
        """, new { cashierId, label, cartJson, itemCount, total = (double)total, heldAt = DateTime.Now.ToString("o") });
        // last_insert_rowid is per connection. It must run on this same connection, right after
        // the insert, to return this cart's id.
        return conn.ExecuteScalar<long>("SELECT last_insert_rowid()");
    }

    /// <summary>Get all held carts for a cashier, newest first.</summary>
    public List<(long id, string label, int itemCount, decimal total, DateTime heldAt)> GetHeldCarts(string cashierId)
    {
        using var conn = GetConnection();
        var rows = conn.Query("""
            SELECT id, label, item_count, total, held_at
            FROM held_carts WHERE cashier_id = @cashierId
            ORDER BY id DESC
        """, new { cashierId });

        var list = new List<(long, string, int, decimal, DateTime)>();
        foreach (var r in rows)
        {
            // A missing or unparsable held_at leaves heldAt at DateTime.MinValue instead of
            // throwing.
            DateTime.TryParse((string)r.held_at, out DateTime heldAt);
            // SQLite returns integers as long and reals as double, which is why the casts go
            // through those types first.
            list.Add(((long)r.id, (string)r.label ?? "", (int)(long)r.item_count, (decimal)(double)(r.total ?? 0d), heldAt));
        }
        return list;
    }

    /// <summary>Get the JSON for a specific held cart by its ID.</summary>
    public string? GetHeldCartJson(long id)
    {
        using var conn = GetConnection();
        // Returns null when no held cart has this id.
        return conn.ExecuteScalar<string?>("SELECT cart_json FROM held_carts WHERE id = @id", new { id });
    }

    /// <summary>Delete a held cart after it has been restored.</summary>
    public void DeleteHeldCart(long id)
    {
        using var conn = GetConnection();
        conn.Execute("DELETE FROM held_carts WHERE id = @id", new { id });
    }

    /// <summary>Count how many carts a cashier has held.</summary>
    public int GetHeldCartCount(string cashierId)
    {
        using var conn = GetConnection();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM held_carts WHERE cashier_id = @cashierId", new { cashierId });
    }
}
