/*
 * Data shape for a JSON reply that carries a success flag, a credential, license details, an
 * activation time, error text, and an unbind flag read from the needUnbind key.
 */
using Newtonsoft.Json;

namespace Peltaren.Models;

public class ActivateResponse
{
    public bool Success { get; set; }
    public string? Credential { get; set; }
    public LicenseInfo? License { get; set; }
    public string? ActivatedAt { get; set; }
    public string? Error { get; set; }
    [JsonProperty("needUnbind")]
    public bool NeedUnbind { get; set; }
}
