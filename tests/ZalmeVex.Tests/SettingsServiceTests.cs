using System.IO;
using Xunit;
using ZalmeVex.Models;
using ZalmeVex.Services;

namespace ZalmeVex.Tests
{
    public class SettingsServiceTests
    {
        [Fact]
        public void SavedSettingsLoadBackTheSame()
        {
            using var folder = new TempFolder();
            var service = new SettingsService(folder.Path);

            service.Save(new AppSettings { MaskSecrets = false, CloseToTray = true, StartWithWindows = true, AutoLockSeconds = 300, Theme = "Light" });
            var loaded = new SettingsService(folder.Path).Load();

            Assert.Equal((false, true, true, 300, "Light"),
                (loaded.MaskSecrets, loaded.CloseToTray, loaded.StartWithWindows, loaded.AutoLockSeconds, loaded.Theme));
        }

        [Fact]
        public void AMissingOrCorruptFileGivesTheDefaults()
        {
            using var folder = new TempFolder();
            var service = new SettingsService(folder.Path);
            var missing = service.Load();
            Directory.CreateDirectory(folder.Path);
            File.WriteAllText(Path.Combine(folder.Path, "settings.json"), "{ not json");
            var corrupt = service.Load();

            foreach (var settings in new[] { missing, corrupt })
            {
                Assert.Equal((true, false, false, 60, "Dark"),
                    (settings.MaskSecrets, settings.CloseToTray, settings.StartWithWindows, settings.AutoLockSeconds, settings.Theme));
            }
        }
    }
}
