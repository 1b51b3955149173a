/*
 * Payment outcomes; None, value 0, is what an unassigned field holds.
 */
namespace TalriRia.Services;

public enum PaymentResultOutcome
{
    None,
    Success,
    Cancelled,
    Pending
}
