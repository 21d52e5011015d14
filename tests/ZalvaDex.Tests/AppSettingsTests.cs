using ZalvaDex.Core.Config;

namespace ZalvaDex.Tests;

public class AppSettingsTests
{
    [Fact]
    public void Load_ReadsTheFileBesideTheExecutable_AndValidateRefusesUnusableSettings()
    {
        // Load looks for the file in the test host's base directory, so the test writes it there;
        // the finally removes it so it doesn't outlive this test.
        var path = Path.Combine(AppContext.BaseDirectory, AppSettings.FileName);
        File.WriteAllText(path, """{ "ApiBaseUrl": "http://127.0.0.1:5080", "Detection": { "ProcessScanIntervalSeconds": 7 } }""");
        try
        {
            var settings = AppSettings.Load();
            Assert.Equal("http://127.0.0.1:5080", settings.ApiBaseUrl);
            Assert.Equal(7, settings.Detection.ProcessScanIntervalSeconds);
            settings.Validate();

            // Each bad value is set alone, with the other restored, so each Throws shows that this
            // one value is refused.
            settings.Detection.ProcessScanIntervalSeconds = 0;
            Assert.Throws<InvalidOperationException>(settings.Validate);
            settings.Detection.ProcessScanIntervalSeconds = 7;
            settings.ApiBaseUrl = "not a url";
            Assert.Throws<InvalidOperationException>(settings.Validate);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
