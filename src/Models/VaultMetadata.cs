/*
 * Plain vault facts from VaultService.GetMetadata; every field keeps its default when no vault
 * file exists.
 */
namespace ZalmeVex.Models
{
    public class VaultMetadata
    {
        public bool Exists { get; set; }
        public int FailedAttempts { get; set; }
        public string? LastUsedUtc { get; set; }
        public int KdfIterations { get; set; }
    }
}
