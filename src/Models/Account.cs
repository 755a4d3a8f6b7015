/*
 * Holds one authenticator entry; unless set, it uses 6 digits, a 30-second period and SHA-1.
 */
namespace ZalmeVex.Models
{
    public class Account
    {
        public string Id { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public int Digits { get; set; } = 6;
        public int Period { get; set; } = 30;
        public string Algorithm { get; set; } = "SHA-1";
    }
}
