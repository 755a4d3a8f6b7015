/*
 * User preferences, defaulting to masked secrets, a 60-second auto-lock and the "Dark" theme.
 */
namespace ZalmeVex.Models
{
    public class AppSettings
    {
        public bool MaskSecrets { get; set; } = true;
        public bool CloseToTray { get; set; }
        public bool StartWithWindows { get; set; }
        public int AutoLockSeconds { get; set; } = 60;
        public string? Theme { get; set; } = "Dark";
    }
}
