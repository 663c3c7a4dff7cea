/*
 * Holds the register's configuration, with defaults for a new install: server connection, branch
 * and register identity, receipt and printer choices, payment and tax identifiers, loyalty rules,
 * batch tracking and a register lock. The sync service loads it to read BranchId and RegisterId.
 * It saves the settings back after the server supplies a register name.
 */
namespace TelsaBex.Models;

public class AppSettings
{
    // ✅ Default: RMS Plus Cloud Server
    public string CloudUrl                  { get; set; } = "http://203.0.113.10:5000";
    /// <summary>
    /// Preload attaches a product's stock to this branch only when the value is above zero. Any
    /// downloaded location that arrives with BranchId 0 is given this value.
    /// </summary>
    public int    BranchId                  { get; set; } = 1;
    /// <summary>
    /// Sent to the server during preload; a non-empty register name returned there replaces
    /// RegisterName and the settings are saved again.
    /// </summary>
    public int    RegisterId                { get; set; } = 1;
    public int    DefaultLocationId         { get; set; }
    public string BranchName                { get; set; } = "";
    public string RegisterName              { get; set; } = "";
    public string ReceiptHeader             { get; set; } = "RMS Plus";
    public string ReceiptFooter             { get; set; } = "Thank you for shopping with us!";
    public bool   PrintReceiptAutomatically { get; set; } = true;
    public bool   AutoPrintReceipt          { get; set; } = true;
    public int    SyncIntervalSeconds       { get; set; } = 30;
    public string LastSyncTime              { get; set; } = "";
    public string DefaultLocationName       { get; set; } = "";
    public string BusinessName              { get; set; } = "RMS Plus";
    public string BusinessAddress           { get; set; } = "";
    public string PrinterName               { get; set; } = "POS-80";
    public string A4PrinterName             { get; set; } = "";
    public string ReceiptType               { get; set; } = "thermal"; // 'thermal' or 'a4'
    public string BusinessKraPin            { get; set; } = "";
    public string MpesaStoreKey             { get; set; } = "";
    public string MpesaShortcode            { get; set; } = "";
    public string MpesaSharedSecret         { get; set; } = "";
    public bool   BatchTrackingEnabled      { get; set; } = false;
    public bool   LoyaltyEnabled            { get; set; } = false;
    public decimal LoyaltyKesPerPoint       { get; set; } = 100;
    public decimal LoyaltyRedemptionRate    { get; set; } = 1m;
    public int     LoyaltyMinRedeemPoints   { get; set; } = 100;
    public string  EtimsScuId                { get; set; } = "";

    public bool    RegisterLocked            { get; set; } = false;
    public string  RegisterLockKey           { get; set; } = "";
}
