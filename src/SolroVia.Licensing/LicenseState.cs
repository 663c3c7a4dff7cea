/*
 * License kinds, and the outcomes a license check can report.
 */
namespace SolroVia.Licensing;

public enum LicenseType { None, Trial, Full }
public enum LicenseStatus { Valid, Expired, Invalid, NotFound, Tampered }
