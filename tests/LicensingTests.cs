using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using GalneLor;
using LicenseClass.Activation;
using Microsoft.Win32;
using Xunit;

namespace LicenseClass.Tests
{
    // Keeps the registry and isolated storage in a folder of the test run, and runs the activation stand-in
    // at the address that the test config gives Licensing_Activation_ActivationService.
    public class TestMachine : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps runs that overlap or leave folders behind from sharing
        /// registry or config state.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "LicenseClass.Tests." + Guid.NewGuid());
        private readonly Process activationServer;

        public TestMachine()
        {
            // These must be set before any Licensing is built in this process, so whatever it
            // writes lands under the folder instead of the user's real registry and config.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            string address = ((ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/LicenseClass.Properties.Settings"))
                .Settings.Get("Licensing_Activation_ActivationService").Value.ValueXml.InnerText;
            // Mono's settings provider reads the entry assembly's config alone, and the test host has none: hand the setting on
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(ActivationService).Assembly
                .GetType("LicenseClass.Properties.Settings").GetProperty("Default").GetValue(null);
            // Writing through the Default instance makes ActivationService see the test address
            // instead of whatever the settings provider would fall back to.
            settings["Licensing_Activation_ActivationService"] = address;

            activationServer = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivationServer.exe"), new Uri(address).Port.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Without this wait the first test could call the service before the listener has
            // started and fail on a refused connection.
            activationServer.StandardOutput.ReadLine(); // it says so once it listens
        }

        // Each case starts as a machine that never ran the program.
        public void ClearState()
        {
            // Passing false makes a key that does not exist yet, as before the first case, no
            // error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\\Prinonex\\AdUnlocker", false);
            if (Directory.Exists(Path.Combine(folder, "config")))
                Directory.Delete(Path.Combine(folder, "config"), true);
        }

        public void Dispose()
        {
            activationServer.Kill();
            Directory.Delete(folder, true);
        }
    }

    public class LicensingTests : IClassFixture<TestMachine>
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every case but shares one TestMachine, so
        /// this clear runs before each case.
        /// </summary>
        public LicensingTests(TestMachine machine)
        {
            machine.ClearState();
        }

        [Fact]
        public void FirstRunStartsTrialThatLaterRunsReadBack()
        {
            Licensing first = new Licensing();
            Assert.True(first.IsValid);
            Assert.True(first.IsTrial);
            Assert.False(first.ExpiredTrial);
            // A fresh machine gets a trial of 14 days, counting today as the start.
            Assert.Equal(14, first.TrialDaysLeft);
            Assert.InRange(first.ProgramId, 100000, 999999);

            // A second instance reading the same ProgramId shows the first run persisted it.
            Assert.Equal(first.ProgramId, new Licensing().ProgramId);
        }

        [Fact]
        public void InstallDateInRegistryOlderThanTrialWithConfigGoneExpiresIt()
        {
            // With the config just cleared, the registry is the only record of the install. A date
            // 15 days back is one past the 14-day trial, so the trial must count as expired.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\\Prinonex\\AdUnlocker")
                .SetValue("InstallDate", DateTime.Today.AddDays(-15).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));

            Licensing licensing = new Licensing();
            Assert.True(licensing.ExpiredTrial);
            Assert.False(licensing.IsValid);
            Assert.False(licensing.IsTrial);
        }

        [Fact]
        public void RefusedActivationGivesReasonAndKeepsTrial()
        {
            Licensing licensing = new Licensing();
            Assert.False(licensing.CreateLicense("user@example.com", "ACT-42"));
            Assert.Equal("Activation id ACT-42 is not valid for program " + licensing.ProgramId + ".", licensing.ActivationError);

            // A refusal must not touch stored state: a new instance is still in trial with the
            // same ProgramId.
            Licensing next = new Licensing();
            Assert.True(next.IsTrial);
            Assert.Equal(licensing.ProgramId, next.ProgramId);
        }

        [Fact]
        public void GetHashAsyncRaisesCompletedWithReply()
        {
            ActivationService service = new ActivationService();
            GetHashCompletedEventArgs completed = null;
            ManualResetEvent done = new ManualResetEvent(false);
            service.GetHashCompleted += (sender, e) => { completed = e; done.Set(); };

            service.GetHashAsync(123456, "user@example.com", "machine", "ACT-7", 1);
            // The 30-second bound makes a missing callback fail the test instead of hanging it.
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            // Unlike ActivationError, the raw Result keeps the "ERROR:" prefix.
            Assert.Equal("ERROR:Activation id ACT-7 is not valid for program 123456.", completed.Result);
        }
    }
}
