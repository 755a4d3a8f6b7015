/*
 * Account list returned after creating or unlocking a vault.
 */
using System.Collections.Generic;

namespace ZalmeVex.Models
{
    public class VaultPayload
    {
        public List<Account> Accounts { get; set; } = new();
    }
}
