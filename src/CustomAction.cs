/*
 * Runs as an installer custom action that, on uninstall, removes per-user settings folders and
 * leftover installation files in the install directory. Install, Uninstall and Rollback each read
 * the "msilog" parameter into _logFile. LogMessage then appends to that file when the installer
 * passes one, and otherwise writes to the event log. Uninstall resolves the target directory from
 * "targetdir" and hands it to ClearDirectory. Any failure is logged and rethrown as an
 * InstallException.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Text;
using DALRITRO.Common;

namespace DALRITRO.Console.Setup.VSCustomAction
{
    [RunInstaller(true)]
    public class CustomAction : Installer
    {
        /// <summary>
        /// Path of the installer log; null or empty when no "msilog" parameter was passed, which
        /// sends LogMessage to the event log instead.
        /// </summary>
        private string _logFile;
        private IContainer components;

        public CustomAction()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            this._logFile = Context.Parameters["msilog"];
        }

        public override void Uninstall(IDictionary savedState)
        {
            try 
            {
                base.Uninstall(savedState);
                // Read before the first LogMessage call so that messages reach the installer log
                // rather than the event log.
                this._logFile = Context.Parameters["msilog"];


                var installpath = Context.Parameters["targetdir"];
                // When targetdir is absent, installpath stays null and ClearDirectory removes only
                // the settings folders.
                if (installpath != null)
                {
                    installpath = installpath.Trim();
                    LogMessage("MeeConsoleInstaller", "Install Path: " + installpath, EventLogEntryType.Information);
                    //trim the trailing '\'
                    //windows should always be installing non-root directories

                    var parent = Path.GetDirectoryName(installpath);
                    // GetDirectoryName drops the trailing separator, so "C:\Apps\Tool\" becomes
                    // "C:\Apps\Tool". For a root such as "C:\" it returns null, and GetPathRoot
                    // keeps "C:\" instead.
                    if (parent != null)
                        installpath = parent;
                    else
                        installpath = Path.GetPathRoot(installpath);
                }

                ClearDirectory(installpath);
            }
            catch (Exception ex)
            {
                LogMessage("MeeConsoleInstaller", ex.ToString(), EventLogEntryType.Error);
                // Surfacing an InstallException marks the uninstall step as failed. Only the
                // message is carried, since the full exception text was already logged.
                throw new InstallException(ex.Message);
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            this._logFile = Context.Parameters["msilog"];
        }

        private void ClearDirectory(string installpath)
        {
            //Delete application settings with an approach similar to Inno Setup [UninstallDelete]
            Utility.DeleteDirectoryWithNoException(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Draberia\\Draberia Enterprise Edition"));
            Utility.DeleteDirectoryWithNoException(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Draberia\\Draberia Management Server"));

            // The settings folders above are deleted even when no install path is known.
            if (installpath == null)
                return;

            //Delete Installation Caching files similar to Inno Setup [Files]
            var installstate = Path.Combine(installpath, "DALRITRO.Console.Setup.VSCustomAction.InstallState");
            Utility.DeleteFileWithNoException(installstate);

            try
            {
                // A missing or unreadable directory throws here. The empty catch lets uninstall
                // continue with the .tmp files left in place.
                var items = Directory.GetFiles(installpath, "*.tmp");
                foreach (var item in items)
                    Utility.DeleteFileWithNoException(item);
            }
            catch
            {
            }
        }

        private void LogMessage(string source, string message, EventLogEntryType type)
        {
            if (String.IsNullOrEmpty(this._logFile))
            {
                Utility.WriteEventLogWithNoException(source, message, type);
            }
            else
            {
                try
                {
                    // Append mode with ReadWrite sharing lets lines be added while the installer
                    // itself keeps the log file open.
                    using (var fs = new FileStream(this._logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (var s = new StreamWriter(fs, Encoding.Unicode))
                        {
                            s.WriteLine(String.Format("***MEEConsole*** {0:yyyy-MM-dd HH:mm:ss.fff}: {1}", DateTime.Now, message));
                            //Close the file
                            s.Close();
                        }
                        //Close the file
                        fs.Close();
                    }
                }
                catch
                {
                    // Any failure writing the log file, such as a locked or invalid path, falls
                    // back to the event log so the message is still recorded.
                    Utility.WriteEventLogWithNoException(source, message, type);
                }
            }
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call; base.Dispose runs in
            // both cases.
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
