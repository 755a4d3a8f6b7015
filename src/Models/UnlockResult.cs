/*
 * Result of VaultService.TryUnlock: Payload is set on success, and VaultWiped when the vault was
 * deleted.
 */
namespace ZalmeVex.Models
{
    public class UnlockResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public VaultPayload? Payload { get; set; }
        public bool VaultWiped { get; set; }
    }
}
