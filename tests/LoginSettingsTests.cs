/*
 * Checks two engine entry points. A login with no SID writes a failure message to the console and
 * records no LoginReady event. Application settings are read from ApplicationSettings.json under
 * local application data, and a setting the file leaves out falls back to a default value.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Brimerel.MIP.AI.Engine.Tests
{
    public class LoginSettingsTests
    {
        [Fact]
        public void LoginOfAUserWithoutSidFails()
        {
            using (var test = new TestEngine())
            {
                // DoLogin reports this failure on the console, so Console.Out is swapped for a
                // StringWriter. The finally puts the original writer back even if DoLogin throws,
                // so output from later tests is not captured here.
                var output = new StringWriter();
                var console = Console.Out;
                Console.SetOut(output);
                try
                {
                    test.Engine.DoLogin();
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Contains("Cannot get SID, login failed", output.ToString());
                Assert.Empty(test.Of("LoginReady"));
            }
        }

        [Fact]
        public async Task SettingsComeFromTheApplicationSettingsFile()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimerel", "MIP");
            var path = Path.Combine(folder, "ApplicationSettings.json");
            Directory.CreateDirectory(folder);
            // Any settings file that already exists is read first so that the finally can put it
            // back. If there was no file, the one written here is deleted, and the machine's real
            // settings are left as they were.
            var saved = File.Exists(path) ? File.ReadAllText(path) : null;
            File.WriteAllText(path, "{ \"PhotometricDataNumberFormat\": \"0.00\", \"LaboratoryName\": \"Assay Lab\" }");
            try
            {
                using (var test = new TestEngine())
                {
                    var settings = await test.Engine.GetApplicationSettings();
                    Assert.Equal("0.00", settings.PhotometricDataNumberFormat);
                    Assert.Equal("Assay Lab", settings.LaboratoryName);
                    // The written JSON has no FluorometricDataNumberFormat, so "0.000" here is the
                    // value the engine fills in when the file omits that setting.
                    Assert.Equal("0.000", settings.FluorometricDataNumberFormat);
                }
            }
            finally
            {
                if (saved == null)
                {
                    File.Delete(path);
                }
                else
                {
                    File.WriteAllText(path, saved);
                }
            }
        }
    }
}
