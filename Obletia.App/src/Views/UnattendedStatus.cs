/*
 * Mutable bag of enrollment and status values, such as company, group, device, policy sequence,
 * technician count, last beat and error, with no behaviour of its own.
 */
namespace Obletia.App.Views;

public sealed class UnattendedStatus
{
    public bool Enrolled { get; set; }
    public string Status { get; set; }
    public string Company { get; set; }
    public string Group { get; set; }
    public string Device { get; set; }
    public string Reason { get; set; }
    public long PolicySeq { get; set; }
    public bool KeepOn { get; set; }
    public int Technicians { get; set; }
    public string Managed { get; set; }
    public long LastBeat { get; set; }
    public string Error { get; set; }
}
