/*
 * Keeps two fixed lists of codes, location types and tender types, on the partial DatabaseService
 * class.
 */
namespace TelsaBex.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Private, so only code inside DatabaseService, in any of its partial files, can read it.
        /// </summary>
        private static readonly string[] NonRetailLocationTypes = new string[] { "FUEL", "CARWASH", "HOTEL" };

        /// <summary>
        /// Public and static, so code outside the class can read the tender list without an
        /// instance.
        /// </summary>
        public static readonly string[] AllTenderTypes = new string[] { "CASH", "MPESA", "CREDIT", "CARD", "SPLIT", "CHEQUE", "VOUCHER" };
    }
}
