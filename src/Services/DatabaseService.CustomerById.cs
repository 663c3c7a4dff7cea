/*
 * Fetches one customer row by id and maps it to a Customer, turning database nulls into empty
 * strings, zero, or "CASH".
 */
using Microsoft.Data.Sqlite;
using Dapper;
using Newtonsoft.Json;
using QRCoder;
using System.Net.Sockets;
using System.Windows.Forms;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        // ============================================
        // CUSTOMER METHODS
        // ============================================
        
        public Customer GetCustomerById(int id)
        {
            using (var connection = GetConnection())
            {
                // The id is bound as a parameter. The row comes back as a dynamic object whose
                // members are the snake_case column names read below, and if several rows matched
                // only the first would be used.
                var result = connection.QueryFirstOrDefault("SELECT * FROM customers WHERE id = @id", new { id });
                
                // A missing id yields null rather than an exception, so callers must check.
                if (result == null)
                    return null;
                
                // Each null column falls back to a default, so a row with a null balance maps to 0
                // and a null payment_terms maps to "CASH".
                return new Customer
                {
                    Id = (int)result.id,
                    FirstName = result.first_name ?? "",
                    LastName = result.last_name ?? "",
                    Phone = result.phone ?? "",
                    Email = result.email ?? "",
                    LoyaltyCard = result.loyalty_card ?? "",
                    LoyaltyPoints = (int)(result.loyalty_points ?? 0),
                    Balance = (decimal)(result.balance ?? 0),
                    CreditLimit = (decimal)(result.credit_limit ?? 0),
                    PaymentTerms = result.payment_terms ?? "CASH"
                };
            }
        }
    }
}
