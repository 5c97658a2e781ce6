/*
 * Installs a product from an MSI package embedded in this executable. Main fixes the product code,
 * the package file name, the resource namespace, a display name and an extraction folder under
 * Program Files, then passes them to SingleSetupHelper.Setup. Setup first asks Windows Installer
 * whether that product code is installed and, if it is, offers to remove it with msiexec. It then
 * copies the embedded package into the extraction folder and runs msiexec to install it, waiting
 * for each msiexec process to exit. Any failure is shown in a message box and ends the run.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace VelroTor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Setup both queries and uninstalls by this code, so it must be the product code of
            // the embedded package.
            Guid productCode = new Guid("{0C5CBD70-FF96-46AE-B9C8-E8C3CE40C156}");
            // msiFilename and nameSpace are joined to form the embedded resource name, and
            // msiFilename is also the name of the extracted file.
            string msiFilename = "AppViewerInSetup.msi";
            string nameSpace = "VelroTor";
            string productName = "TelroNex Plug-in Package Viewer";
            // Setup creates this folder when it is missing and writes the package into it before
            // running msiexec.
            string inSetupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"TelroNex\\InSetup");
            
            // The empty targetFolder means no TARGETDIR is passed, so the package's own default
            // location applies.
            SingleSetupHelper.Setup(productCode, msiFilename, nameSpace, productName, "", inSetupFolder);            
        }
    }

    /// <summary>
    /// Holds the static Setup routine and its helpers and keeps no state between calls.
    /// </summary>
    class SingleSetupHelper
    {
        /// <summary>
        /// Declares the two Windows Installer functions the routine needs, loaded from msi.dll.
        /// </summary>
        private sealed class MsiNativeMethods
        {
            /// <summary>
            /// Win32 and Windows Installer return codes for the imported functions, of which only
            /// Success is compared.
            /// </summary>
            public enum MsiError : uint
            {
                NoError = 0,
                Success = NoError,
                FileNotFound = 2,
                AccessDenied = 5,
                InvalidHandle = 6,
                NotEnoughMemory = 8,
                InvalidData = 13,
                OutOfMemory = 14,
                InvalidParameter = 87,
                OpenFailed = 110,
                DiskFull = 112,
                CallNotImplemented = 120,
                BadPathName = 161,
                NoData = 232,
                MoreData = 234,
                NoMoreItems = 259,
                Directory = 267,
                FileInvalid = 1006,
                AppHelpBlock = 1259,
                InstallServiceFailure = 1601,
                InstallUserExit = 1602,
                InstallFailure = 1603,
                InstallSuspend = 1604,
                UnknownProduct = 1605,
                UnknownFeature = 1606,
                UnknownComponent = 1607,
                UnknownProperty = 1608,
                InvalidHandleState = 1609,
                BadConfiguration = 1610,
                IndexAbsent = 1611,
                InstallSourceAbsent = 1612,
                InstallPackageVersion = 1613,
                ProductUninstalled = 1614,
                BadQuerySyntax = 1615,
                InvalidField = 1616,
                InstallAlreadyRunning = 1618,
                InstallPackageOpenFailed = 1619,
                InstallPackageInvalid = 1620,
                InstallUIFailure = 1621,
                InstallLogFailure = 1622,
                InstallLanguageUnsupported = 1623,
                InstallTransformFailure = 1624,
                InstallPackageRejected = 1625,
                FunctionNotCalled = 1626,
                FunctionFailed = 1627,
                InvalidTable = 1628,
                DatatypeMismatch = 1629,
                UnsupportedType = 1630,
                CreateFailed = 1631,
                InstallTempUnwritable = 1632,
                InstallPlatformUnsupported = 1633,
                InstallNotUsed = 1634,
                PatchPackageOpenFailed = 1635,
                PatchPackageInvalid = 1636,
                PatchPackageUnsupported = 1637,
                ProductVersion = 1638,
                InvalidCommandLine = 1639,
                InstallRemoteDisallowed = 1640,
                SuccessRebootInitiated = 1641,
                PatchTargetNotFound = 1642,
                InstallTransformRejected = 1643,
                InstallRemoteProhibited = 1644,
                InvalidDataType = 1804,
                BadUserName = 2202,
                SucessRebootRequired = 3010,
                E_Fail = 0x80004005
            };

            /// <summary>
            /// Advertised and Removed share the value 1, so a comparison cannot tell them apart.
            /// MsiQueryProductState returns Default (5) when the product is installed for the
            /// current user.
            /// </summary>
            public enum MsiInstallState
            {
                NotUsed = -7,               // component disabled
                BadConfig = -6,                 // configuration data corrupt
                Incomplete = -5,                    // installation suspended or in progress
                SourceAbsent = -4,                  // run from source, source is unavailable
                MoreData = -3,                  // return buffer overflow
                InvalidArg = -2,                    // invalid function argument
                Unknown = -1,               // unrecognized product or feature
                Broken = 0,                 // broken
                Advertised = 1,                 // advertised feature
                Removed = 1,                    // component being removed (action state, not settable)
                Absent = 2,                     // uninstalled (or action state absent but clients remain)
                Local = 3,                      // installed on local drive
                Source = 4,                 // run from source, CD or net
                Default = 5,                    // use default, local or source                    
            };

            private const string MSI_LIB = "msi";

            /// <summary>
            /// Expects the product code as a braced GUID string.
            /// </summary>
            [DllImport(MSI_LIB, EntryPoint = "MsiQueryProductState", CharSet = CharSet.Auto)]
            public static extern MsiInstallState MsiQueryProductState(string product);

            /// <summary>
            /// valueSize goes in as the buffer capacity in characters, and the function updates it
            /// with the length of the value.
            /// </summary>
            [DllImport(MSI_LIB, EntryPoint = "MsiGetProductInfo", CharSet = CharSet.Auto)]
            public static extern MsiError MsiGetProductInfo(
                        string product,
                        string property,
                        StringBuilder value,
                        ref int valueSize);
        }


        static string GetProductVersion()
        {
            string[] top3 = Application.ProductVersion.Split(new char[] { '.' });
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                if (i > 0) sb.Append('.');
                if (i < top3.Length)
                    sb.Append(top3[i]);
            }
            return sb.ToString();
        }

        public static void Setup(Guid productCodeGuid, string msiFilename, string nameSpace, string productName, string targetFolder, string inSetupFolder)
        {
            // Format "B" gives the GUID in braces, which is the form both MsiQueryProductState and
            // msiexec /x take.
            string productCode = productCodeGuid.ToString("B");
            // Only the Default state counts as installed. Other states, such as Advertised, Absent
            // or Unknown, skip straight to extraction.
            if (MsiNativeMethods.MsiQueryProductState(productCode) == MsiNativeMethods.MsiInstallState.Default)
            {
                int valueSize = 512;
                StringBuilder sb = new StringBuilder(valueSize);
                // If the version lookup fails, no prompt is shown and the uninstall still runs.
                if (MsiNativeMethods.MsiGetProductInfo(productCode, "VersionString", sb, ref valueSize) == MsiNativeMethods.MsiError.Success)
                {
                    if (MessageBox.Show(string.Format("Application '{0}' version {1} was found installed in this PC. In order to install this application (version {2}), you must uninstall the previous application, do you want to uninstall?", productName, sb.ToString(), GetProductVersion()), "Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        MessageBox.Show("Cancelled by user.", "Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                try
                {
                    // /passive shows only a progress bar and asks no questions. WaitForExit keeps
                    // the new install from starting while the old product is being removed.
                    // msiexec's exit code is not checked, so the routine goes on to install
                    // whatever the removal's result.
                    ProcessStartInfo psi = new ProcessStartInfo("msiexec", "/x " + productCode + " /passive");
                    Process p = Process.Start(psi);
                    p.WaitForExit();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            if (Directory.Exists(inSetupFolder) == false)
            {
                // CreateDirectory also creates the parent TelroNex folder when it does not exist.
                try
                {
                    Directory.CreateDirectory(inSetupFolder);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // File.Create below overwrites any file already at this path.
            string tempMsi = Path.Combine(inSetupFolder, msiFilename);

            Assembly assembly = Assembly.GetExecutingAssembly();

            // 1 MiB buffer, reused for every read of the resource stream.
            byte[] buf = new byte[1048576];
            // Embedded resources are named namespace plus file name, for example
            // "VelroTor.AppViewerInSetup.msi". Both values must match the project's resource
            // exactly, or the stream is null.
            string resourceName = string.Format("{0}.{1}", nameSpace, msiFilename);
            using (Stream s = assembly.GetManifestResourceStream(resourceName))
            {
                if (s == null)
                {
                    MessageBox.Show(string.Format("Unable to get msi file {0}.", resourceName), "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                
                FileStream f = null;
                try
                {
                    f = File.Create(tempMsi);
                    // Each pass writes what was read. The loop ends on the first read that returns
                    // fewer bytes than the buffer holds. For a 2.5 MiB package, the reads are 1
                    // MiB, 1 MiB and 0.5 MiB, and the third one ends the loop.
                    while (true)
                    {
                        int bytesRead = s.Read(buf, 0, buf.Length);

                        if (f != null)
                        {
                            f.Write(buf, 0, bytesRead);
                        }
                        if (bytesRead < buf.Length)
                        {
                            // Closing here flushes the file to disk before msiexec opens it. The
                            // Dispose in finally then has nothing left to do.
                            f.Close();
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    
                    // Any exception from creating or writing the file lands here, including
                    // File.Create failing because another process holds the file open.
                    MessageBox.Show("Unable to extract msi file to temporary folder. Possible reason might be disk full or another instance of this setup is running.", "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally
                {
                    if (f != null)
                        f.Dispose();
                }
                s.Close();
            }

            try
            {
                string psiStr;

                // TARGETDIR is added only when a folder is given. The quotes keep paths that
                // contain spaces as single arguments.
                if (targetFolder.Length > 0)
                {
                    psiStr = string.Format("/i \"{0}\" TARGETDIR=\"{1}\"", tempMsi, targetFolder);
                }
                else
                {
                    psiStr = string.Format("/i \"{0}\"", tempMsi);
                }

                // msiexec /i runs with its full interface, and this process waits until it exits,
                // whatever the outcome.
                ProcessStartInfo psi = new ProcessStartInfo("msiexec", psiStr);
                Process p = Process.Start(psi);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                // Covers failures to start msiexec itself, since its exit code is never read.
                MessageBox.Show(ex.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return ;
            }
        }
    }
}
