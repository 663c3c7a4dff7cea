/*
 * Looks up one product row by its eTIMS item code and maps it to a Product, returning null when
 * the code is empty or nothing matches.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using TelsaBex.Models;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        public Product GetProductByEtimsCode(string etimsCode)
        {
            if (string.IsNullOrEmpty(etimsCode)) return null;

            using (var conn = GetConnection())
            {
                // With duplicate codes, whichever row SQLite returns first is used.
                var dbProd = conn.QueryFirstOrDefault(
                    "SELECT * FROM products WHERE etims_item_code = @code LIMIT 1",
                    new { code = etimsCode });

                if (dbProd == null) return null;

                // Null text columns become empty strings and a null price becomes zero; stock is
                // set to zero rather than read from the row.
                return new Product
                {
                    Id = (int)dbProd.id,
                    Name = (string)dbProd.name ?? "",
                    Sku = (string)dbProd.sku ?? "",
                    Price = (decimal)(dbProd.price ?? 0m),
                    StockQty = 0m, // Reset stock to 0
                    EtimsItemCode = (string)dbProd.etims_item_code ?? ""
                };
            }
        }
    }
}
