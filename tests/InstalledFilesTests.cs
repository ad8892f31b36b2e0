/*
 * Checks the files shipped in the install folder. The licence dialog must show the installed
 * licence text. The example-families command must load the C Stud family once and refuse read-only
 * models. The integrity check must name a changed or deleted bundled file, and the payload
 * verifier must reject escaping paths and an empty inventory. Dialog steps and Answers are queued
 * before each Run, and Answers records what the command prints. The integrity test edits a real
 * installed file and restores its bytes in a finally block, so later tests see an intact package.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvino.BWICExchange;
using Xunit;

namespace BWICExchange.Tests
{
    public class InstalledFilesTests : TestBase
    {
        /// <summary>
        /// Builds paths under the command's own install folder, so the tests read exactly the files
        /// the add-in uses.
        /// </summary>
        static string Installed(string name) => Path.Combine(ExampleFamiliesCommand.InstallFolder, name);
        static readonly string CStud = Installed("ExampleFamilies/BIMAPP_Pro_BWIC_CStud.rfa");

        [Fact]
        public void LicenceAgreementShowsTheInstalledText()
        {
            string shown = null;
            // The dialog's single text box is read before Close is clicked; disposing the step
            // queue after Run ends the scripted session.
            using (new Ui().Then("Licence Agreement", f => { shown = Ui.All<TextBox>(f).Single().Text; Ui.Click(f, "Close"); }))
                Assert.Equal(Result.Succeeded, Run(new ViewEulaCommand(), Open(Sample("host.json")), out _));
            // Carriage returns are stripped on both sides so a line-ending difference between the
            // file and the text box cannot fail the comparison.
            Assert.Equal(File.ReadAllText(Installed("LICENSE.txt")).Replace("\r", ""), shown.Replace("\r", ""));
            Assert.Contains("30 elements", shown);
        }

        [Fact]
        public void FamilyLibraryLoadsTheCStudOnceAndNotIntoReadOnlyModels()
        {
            var ui = Open(Sample("host.json"));
            // One scripted answer per run: each run picks the same command link to load a file.
            var output = Answers("CommandLink2", "CommandLink2");
            using (new Ui().Then("Load an example", f => Ui.ChooseFile(f, CStud)).Then("Load an example", f => Ui.ChooseFile(f, CStud)))
            {
                Assert.Equal(Result.Succeeded, Run(new ExampleFamiliesCommand(), ui, out _));
                // Loading the same file a second time ends as Cancelled, and the output then says
                // it may already exist.
                Assert.Equal(Result.Cancelled, Run(new ExampleFamiliesCommand(), ui, out _));
            }
            Assert.Contains("Loaded: BIMAPP_Pro_BWIC_CStud", output.ToString());
            Assert.Contains("It may already exist", output.ToString());
            var family = new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name == "BIMAPP_Pro_BWIC_CStud");
            // A single family with four types shows the second load added no copy.
            Assert.Equal(4, family.GetFamilySymbolIds().Count);

            var readOnly = Path.Combine(Path.GetTempPath(), "bwic-readonly-host.json");
            // A temp copy of the sample with the flag flipped; the replace only works while the
            // sample holds exactly the text "readOnly":false with no spaces.
            File.WriteAllText(readOnly, File.ReadAllText(Sample("host.json")).Replace("\"readOnly\":false", "\"readOnly\":true"));
            output = Answers("CommandLink2");
            Assert.Equal(Result.Cancelled, Run(new ExampleFamiliesCommand(), Open(readOnly), out _));
            Assert.Contains("Open an editable Revit project", output.ToString());
        }

        [Fact]
        public void InstallationCheckNamesAChangedOrMissingFile()
        {
            // The original bytes are kept so the finally block can restore the installed family
            // whichever assertion fails.
            var original = File.ReadAllBytes(CStud);
            try
            {
                // Appending one space is enough to change the file's hash, and the check must
                // report the file by its relative path.
                File.AppendAllText(CStud, " ");
                var output = Answers("CommandLink2");
                Assert.Equal(Result.Cancelled, Run(new ExampleFamiliesCommand(), Open(Sample("host.json")), out _));
                Assert.Contains("Installation check ==", output.ToString());
                Assert.Contains("A bundled file has changed: ExampleFamilies/BIMAPP_Pro_BWIC_CStud.rfa", output.ToString());

                // For a deleted file, only the file name is required in the output, not the
                // changed-file wording.
                File.Delete(CStud);
                output = Answers("CommandLink2");
                Assert.Equal(Result.Cancelled, Run(new ExampleFamiliesCommand(), Open(Sample("host.json")), out _));
                Assert.Contains("BIMAPP_Pro_BWIC_CStud.rfa", output.ToString());
            }
            finally { File.WriteAllBytes(CStud, original); }
            // Run after the restore, this proves the package passes again, so other tests are not
            // affected.
            Assert.True(PackageIntegrity.Verify(out _));
        }

        [Fact]
        public void VerifyFilesRefusesPathsOutsideTheFolderAndAnEmptyInventory()
        {
            // a/../ab/f.txt leaves folder a for a sibling whose name starts the same; its hash (of no bytes) is right.
            var root = Path.Combine(Path.GetTempPath(), "bwic-integrity");
            Directory.CreateDirectory(Path.Combine(root, "a"));
            Directory.CreateDirectory(Path.Combine(root, "ab"));
            File.WriteAllText(Path.Combine(root, "ab", "f.txt"), "");
            const string empty = "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855";
            // The same file reached by a plain relative path passes, so the refusal below comes
            // from the path and not from the hash.
            Assert.True(PackageIntegrity.VerifyFiles(root, new Dictionary<string, string> { ["ab/f.txt"] = empty }, out _));
            Assert.False(PackageIntegrity.VerifyFiles(Path.Combine(root, "a"), new Dictionary<string, string> { ["../ab/f.txt"] = empty }, out var error));
            Assert.Contains("Invalid payload path", error);
            // An empty dictionary fails even though it has nothing to mismatch.
            Assert.False(PackageIntegrity.VerifyFiles(root, new Dictionary<string, string>(), out error));
            Assert.Contains("Empty payload inventory", error);
        }
    }
}
