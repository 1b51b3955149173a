using System.Text.Json.Serialization;

namespace TalriRia.Models;

/// <summary>
/// Модель для истории платежей (соответствует формату прототипа)
/// </summary>
public class PaymentHistory
{
    public string Date { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Amount { get; set; } = string.Empty;
    public string Status { get; set; } = "success"; // success, pending, failed
}
