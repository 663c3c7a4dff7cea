/*
 * Fetches one quote by its quote number as a QuoteRecord, or null when no row matches.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using TelsaBex.Models;
using Newtonsoft.Json;
using System.Text.Json;

namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        public QuoteRecord GetQuote(string quoteNumber)
        {
            using var connection = GetConnection();
            // The number is passed as a bound parameter, and if several rows share it, only the
            // first returned is mapped.
            var quoteRow = connection.QueryFirstOrDefault("SELECT * FROM quotes WHERE quote_number = @quoteNumber", 
                new { quoteNumber });
            
            return quoteRow != null ? MapQuoteRow(quoteRow) : null;
        }
    }
}
