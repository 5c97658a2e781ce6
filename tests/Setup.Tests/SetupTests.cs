/*
 * Tests run the launcher's entry point and SingleSetupHelper.Setup end to end, inside a random
 * temporary directory that the constructor makes current and Dispose deletes. Each test first
 * calls Answer, which starts a timer that clicks message box buttons and collects the boxes'
 * texts. The test then runs the launcher and checks those texts, the product record file under
 * records, and the extracted package bytes. The current directory, MSI_STANDIN_PRODUCTS and PATH
 * are process-wide state shared with the launcher; the current directory and PATH are put back
 * after use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VelroTor.Tests
{
    /// <summary>
    /// Runs the launcher in a temporary current directory, where Main's folder is TelroNex\InSetup,
    /// against the Windows Installer stand-in of stubs/ (msiexec on the PATH) with its record of
    /// installed products in that directory too, and answers its message boxes as a user would.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Used both as the Guid handed to Setup and as the record's file name, so this product's
        /// record is records\{guid}.
        /// </summary>
        const string ProductCode = "{0C5CBD70-FF96-46AE-B9C8-E8C3CE40C156}";
        const string ProductName = "TelroNex Plug-in Package Viewer";
        static readonly Assembly Launcher = typeof(SingleSetupHelper).Assembly;
        /// <summary>
        /// The version expected in the record and in the prompt. If the attribute is absent,
        /// GetCustomAttribute returns null and this initializer throws.
        /// </summary>
        static readonly string LauncherVersion = Launcher.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        /// <summary>
        /// A random name gives every test instance its own directory, since xUnit builds a new
        /// instance per test.
        /// </summary>
        readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string oldDirectory = Environment.CurrentDirectory;
        readonly string record;
        readonly string package;
        Timer timer;

        public SetupTests()
        {
            string records = Path.Combine(directory, "records");
            Directory.CreateDirectory(records);
            Environment.CurrentDirectory = directory;
            // Tells the msiexec on the PATH which directory holds its records of installed
            // products.
            Environment.SetEnvironmentVariable("MSI_STANDIN_PRODUCTS", records);
            record = Path.Combine(records, ProductCode);
            package = Path.Combine(directory, "TelroNex\\InSetup", "AppViewerInSetup.msi");
        }

        public void Dispose()
        {
            // Stopped before the directory goes, so no tick runs after the test.
            timer?.Dispose();
            Environment.CurrentDirectory = oldDirectory;
            // Recursive, so records, the extracted package and anything a test left behind are
            // removed.
            Directory.Delete(directory, true);
        }

        [Fact]
        public void FreshInstallExtractsThePackageAndInstallsIt()
        {
            List<string> texts = Answer();
            Launcher.EntryPoint.Invoke(null, null);

            Assert.Empty(texts);
            AssertExtracted();
            Assert.Equal("VersionString=" + LauncherVersion, File.ReadAllText(record).Trim());
        }

        [Fact]
        public void YesRemovesTheInstalledCopyAndInstallsTheNewOne()
        {
            // An older version in the record makes the launcher find an installed copy and prompt.
            File.WriteAllText(record, "VersionString=0.9.0\n");
            List<string> texts = Answer("Yes");
            Launcher.EntryPoint.Invoke(null, null);

            // Yes leads to exactly one box, the upgrade prompt.
            string prompt = Assert.Single(texts);
            Assert.Contains("'" + ProductName + "' version 0.9.0 was found installed", prompt);
            Assert.Contains("(version " + LauncherVersion + ")", prompt);
            Assert.Equal("VersionString=" + LauncherVersion, File.ReadAllText(record).Trim());
        }

        [Fact]
        public void NoCancelsAndLeavesTheInstalledCopy()
        {
            File.WriteAllText(record, "VersionString=0.9.0\n");
            // No answers the prompt; OK dismisses the cancellation notice that follows.
            List<string> texts = Answer("No", "OK");
            Launcher.EntryPoint.Invoke(null, null);

            Assert.Equal(2, texts.Count);
            Assert.Equal("Cancelled by user.", texts[1]);
            // The exact text, trailing newline included, shows the record was not rewritten.
            Assert.Equal("VersionString=0.9.0\n", File.ReadAllText(record));
            Assert.False(File.Exists(package));
        }

        [Fact]
        public void FailuresAreShownAndInstallNothing()
        {
            // Four runs each fail once, and every box is dismissed with OK, in run order.
            List<string> texts = Answer("OK", "OK", "OK", "OK");
            // A file stands where the folder is made.
            string folder = Path.GetDirectoryName(package);
            File.WriteAllText(folder, "");
            Launcher.EntryPoint.Invoke(null, null);
            // Recreating the folder here gives the same exception message that the launcher is
            // expected to show.
            string notMade = Assert.ThrowsAny<Exception>(() => Directory.CreateDirectory(folder)).Message;
            File.Delete(folder);
            // The package is not among the resources.
            SingleSetupHelper.Setup(new Guid(ProductCode), "Other.msi", "VelroTor", ProductName, "", folder);
            // A folder stands where the package is extracted.
            Directory.CreateDirectory(package);
            // With a folder at the package path, extraction fails with the launcher's fixed
            // message.
            Launcher.EntryPoint.Invoke(null, null);
            Directory.Delete(package);
            // No msiexec on the PATH.
            string path = Environment.GetEnvironmentVariable("PATH");
            // A path with no msiexec, so the launcher cannot start the install; finally restores
            // PATH even if the assertion throws.
            Environment.SetEnvironmentVariable("PATH", "/nowhere");
            string notStarted;
            try
            {
                Launcher.EntryPoint.Invoke(null, null);
                notStarted = Assert.ThrowsAny<Exception>(() => Process.Start("msiexec", "")).Message;
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // The order matches the four runs: folder, missing resource, extraction, process
            // start.
            Assert.Equal(new[] { notMade, "Unable to get msi file VelroTor.Other.msi.", "Unable to extract msi file to temporary folder. Possible reason might be disk full or another instance of this setup is running.", notStarted }, texts);
            // None of the runs reached an install.
            Assert.False(File.Exists(record));
        }

        [Fact]
        public void TargetFolderIsHandedToTheInstall()
        {
            List<string> texts = Answer();
            // A target with a space checks that TARGETDIR reaches the install as one value.
            SingleSetupHelper.Setup(new Guid(ProductCode), "AppViewerInSetup.msi", "VelroTor", ProductName, "/opt/Telro Nex", Path.GetDirectoryName(package));

            Assert.Empty(texts);
            Assert.Contains("TARGETDIR=/opt/Telro Nex", File.ReadAllLines(record));
        }

        [Fact]
        public void ExtractionReplacesALongerOlderPackage()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            // AssertExtracted compares whole arrays, so any leftover tail from an old file would
            // make it fail.
            File.WriteAllBytes(package, new byte[20000]);
            List<string> texts = Answer();
            Launcher.EntryPoint.Invoke(null, null);

            Assert.Empty(texts);
            AssertExtracted();
        }

        void AssertExtracted()
        {
            MemoryStream embedded = new MemoryStream();
            // The resource name is VelroTor plus the file name, the same form as
            // VelroTor.Other.msi in the error text.
            Launcher.GetManifestResourceStream("VelroTor.AppViewerInSetup.msi").CopyTo(embedded);
            Assert.Equal(embedded.ToArray(), File.ReadAllBytes(package));
        }

        /// <summary>
        /// Answers each message box that shows from now on with the next of the given buttons, closing
        /// any box beyond them, and returns the boxes' texts in the order they showed.
        /// </summary>
        List<string> Answer(params string[] buttons)
        {
            List<string> texts = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            // This Windows Forms timer ticks through the message loop, so it fires while a modal
            // message box blocks the test thread, every 100 ms.
            timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // ToList snapshots OpenForms, because clicking closes forms and changes the
                // collection. answered.Add is false for forms already seen, so each box is handled
                // once even if it is still open on a later tick.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList().Where(answered.Add))
                {
                    // Reads the box's text from its non-public msgbox_text field; GetField returns
                    // null and this throws if the form lacks it.
                    texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                    if (texts.Count <= buttons.Length)
                    {
                        // texts.Count - 1 is this box's index, so the second box gets buttons[1];
                        // First throws if no button has that text.
                        form.Controls.OfType<Button>().First(button => button.Text == buttons[texts.Count - 1]).PerformClick();
                    }
                    else
                    {
                        // Extra boxes are closed rather than left open, so the launcher is not
                        // blocked, and they still show up in texts.
                        form.Close();
                    }
                }
            };
            timer.Start();
            // The list fills later, as ticks come, so callers read it after the launcher returns.
            return texts;
        }
    }
}
