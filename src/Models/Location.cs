/*
 * Stock location within a branch; preload fills BranchId from settings when the server sends 0.
 */
namespace TelsaBex.Models;

public class Location
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string LocationCode { get; set; } = "";
    public string LocationName { get; set; } = "";
    public string LocationType { get; set; } = "";
}
