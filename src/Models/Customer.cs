/*
 * Customer record as cached locally, with a display name and remaining credit derived from stored
 * fields.
 */
namespace TelsaBex.Models;

public class Customer
{
    public int Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    /// <summary>
    /// Trim drops the gap when one part is empty, e.g. "Ann" and "" give "Ann".
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string KraPin { get; set; } = "";
    public string LoyaltyCard { get; set; } = "";
    public int LoyaltyPoints { get; set; }
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
    /// <summary>
    /// Goes negative once Balance passes CreditLimit, e.g. 5000 − 6000 = −1000.
    /// </summary>
    public decimal AvailableCredit => CreditLimit - Balance;
    public string PaymentTerms { get; set; } = "CASH";
}
