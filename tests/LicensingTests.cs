/*
 * Exercises licensing against a test portal. It covers the My Licence dialog's trial count and
 * connection code, and offline-licence import that refuses unsigned, altered or expired files. It
 * also covers paid-only commands that stop an unpaid or unconsenting user, and the trial quota
 * taken per exchange. Paid sets the device's status before each test, and Portal with Device reads
 * or sets its remaining trial elements. Some tests reset stored state directly: the device account
 * file, the operation journal and a private static field. That reset must happen before the run it
 * prepares.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Torvino.BWICExchange;
using Xunit;

namespace BWICExchange.Tests
{
    public class LicensingTests : TestBase
    {
        /// <summary>
        /// The folder where online licensing keeps the device account and operation journal, under
        /// the test data folder.
        /// </summary>
        private static readonly string Root = Path.Combine(Data, "ELVENEX", "BWICExchange", "OnlineLicensing");
        /// <summary>
        /// An unclosed JSON prefix: each test appends an expiry value and then either a closing
        /// brace or a signature field.
        /// </summary>
        private const string Body = "{\"licensee\":\"Test Ltd\",\"expiresUtc\":";

        /// <summary>
        /// Reads the licence form's one text box, which each button press rewrites.
        /// </summary>
        private static string Box(Form form) => Ui.All<TextBox>(form).Single().Text;

        [Fact]
        public void MyLicenceShowsTrialCodeAndRefusesUnsignedLicence()
        {
            Paid(false);
            var unsigned = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bwic");
            // Closed with a plain brace, so the file has no signature field at all.
            File.WriteAllText(unsigned, Body + "4102444800}");
            string refreshed = null, connected = null;
            var output = Answers();
            using (new Ui()
                .Then("My Licence", f =>
                {
                    Ui.Click(f, "Refresh"); refreshed = Box(f);
                    Ui.Click(f, "Connect / Buy"); connected = Box(f);
                    Ui.Click(f, "Import offline licence");
                    // Closing the form after the import click lets the queued file-dialog step run
                    // next.
                    f.Close();
                })
                .Then("Import offline licence", d => Ui.ChooseFile(d, unsigned)))
                Assert.Equal(Result.Succeeded, Run(new ActivateLicenseCommand(), Open(Sample("host.json")), out _));
            Assert.StartsWith("Trial elements remaining: 30 / 30", refreshed);
            // The code is eight word characters on its own line, with Windows line breaks on both
            // sides.
            Assert.Matches(@"^Connection code \(valid for 30 minutes\):\r\n\w{8}\r\n", connected);
            Assert.Contains("The licence was refused: the file is not signed.", output.ToString());
        }

        [Fact]
        public void PaidOnlyCommandStopsUnpaidAndOnRefusedConsent()
        {
            Paid(false);
            var ui = Open(Sample("host.json"));
            var output = Answers();
            Assert.Equal(Result.Cancelled, Run(new AuditBwicCommand(), ui, out _));
            Assert.Contains("This command requires a paid licence", output.ToString());

            // A new user refusing the consent: no message, nothing saved, asked again next time.
            var account = Path.Combine(Root, "device.dat");
            // Clearing the cached private static field and deleting the account file makes the
            // next run act as a first-time user who is asked for consent.
            typeof(OnlineLicence).GetField("device", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            File.Delete(account);
            // An empty reply stands for refusing the consent prompt.
            output = Answers("");
            Assert.Equal(Result.Cancelled, Run(new AuditBwicCommand(), ui, out _));
            Assert.DoesNotContain("Licence required", output.ToString());
            Assert.False(File.Exists(account));
            // Consent is given and the prompt is shown, but the device is still unpaid, so the
            // command stops as before.
            output = Answers("Yes");
            Assert.Equal(Result.Cancelled, Run(new AuditBwicCommand(), ui, out _));
            Assert.Contains("Connect this computer to online licensing?", output.ToString());
            Assert.Contains("This command requires a paid licence", output.ToString());
        }

        [Fact]
        public void UnpaidTrialServesSingleExchangesUntilUsedUp()
        {
            Paid(false);
            var output = Answers();
            Assert.False(Licensing.Require());
            Assert.Contains("This command requires a paid licence", output.ToString());
            using (var permit = Licensing.AcquireExchange(true))
            {
                Assert.Equal(30, permit.Quota);
                // Completing with 2 takes 2 elements off the quota of 30, so the portal shows 28
                // afterwards.
                permit.Complete(2);
            }
            Assert.Equal(28, Portal.Remaining(Device));

            Portal.SetRemaining(Device, 0);
            output = Answers();
            // With 0 remaining, no permit is granted and the user is told the trial is complete.
            Assert.Null(Licensing.AcquireExchange(true));
            Assert.Contains("Your 30-element trial is complete.", output.ToString());
        }

        [Fact]
        public void InterruptedReservationBlocksTheNextTrialCheck()
        {
            Paid(false);
            var journal = Path.Combine(Root, "operation.dat");
            try
            {
                // Reserved, then the process ends: the lock goes with it, the count is never written.
                Licensing.AcquireExchange(true).Lock.Dispose();
                var output = Answers();
                Assert.Null(Licensing.AcquireExchange(true));
                Assert.Contains("A previous exchange was interrupted", output.ToString());
                // The interrupted reservation is never charged: the portal still shows the full
                // 30.
                Assert.Equal(30, Portal.Remaining(Device));
            }
            finally { File.Delete(journal); }
        }

        [Fact]
        public void PaidStatusPassesAndTakesNothingOffTheTrial()
        {
            Paid(true);
            Assert.True(Licensing.Require());
            using (var permit = Licensing.AcquireExchange(true))
            {
                // A paid status reports an unlimited quota as int.MaxValue.
                Assert.Equal(int.MaxValue, permit.Quota);
                permit.Complete(5);
            }
            Assert.Equal(30, Portal.Remaining(Device));
            // A completed paid exchange leaves no journal file behind.
            Assert.False(File.Exists(Path.Combine(Root, "operation.dat")));
        }

        [Fact]
        public void AlteredOrExpiredOfflineLicenceIsRefused()
        {
            // A made-up signature: no real key exists here.
            var signature = ",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}";
            var altered = Path.GetTempFileName();
            File.WriteAllText(altered, Body + "4102444800" + signature);
            // The signature is well formed but does not match the body, so import reports the file
            // as altered.
            Assert.Equal("The licence was refused: the file was altered (its signature does not match).", SuiteActivation.Import(altered));
            // An expiry value of 1 fails the date check, and the message begins with the date
            // shown.
            Assert.StartsWith("it expired on 1970-01-01", SuiteActivation.Verify(Body + "1" + signature, out _));
            // Neither refusal stores a licence, so no stored file exists and the licence does not
            // count as valid.
            Assert.False(File.Exists(SuiteActivation.Stored));
            Assert.False(SuiteActivation.IsValid());
        }
    }
}
