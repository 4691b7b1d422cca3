/*
 * xUnit tests run CustomAction's Install, Rollback and Uninstall phases against a temporary folder
 * tree that belongs to one test instance. The constructor points XDG_CONFIG_HOME at that tree, so
 * the settings folders Uninstall removes resolve inside it, and sends Mono's event log to a folder
 * on disk; Dispose deletes the tree. NewAction builds the Context parameters the setup would pass,
 * and Touch creates small files whose survival or removal the assertions check.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DALRITRO.Console.Setup.VSCustomAction.Tests
{
    public class CustomActionTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a fresh instance for each test, so the new GUID gives every test its own
        /// tree.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vsca-" + Guid.NewGuid().ToString("N"));
        private readonly string _config, _install, _log;

        public CustomActionTests()
        {
            _config = Path.Combine(_root, "config");
            _install = Path.Combine(_root, "install");
            _log = Path.Combine(_root, "msi.log");
            Directory.CreateDirectory(_install);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            // The event-log folder sits outside _root, so Dispose leaves it and entries from every
            // test and run build up in it.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "vsca-eventlog"));
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// A null argument leaves the parameter absent, which differs from an empty string; the
        /// second test relies on that difference.
        /// </summary>
        private CustomAction NewAction(string targetdir, string msilog)
        {
            var action = new CustomAction { Context = new InstallContext() };
            if (targetdir != null)
                action.Context.Parameters["targetdir"] = targetdir;
            if (msilog != null)
                action.Context.Parameters["msilog"] = msilog;
            return action;
        }

        private string Touch(params string[] parts)
        {
            var path = Path.Combine(new[] { _root }.Concat(parts).ToArray());
            // Creates any missing parent folders first, so a single call can build a deep settings
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void UninstallRemovesSettingsStateAndTmpFilesAndLogsTheInstallPath()
        {
            Touch("config", "Draberia", "Draberia Enterprise Edition", "a.cfg");
            Touch("config", "Draberia", "Draberia Management Server", "sub", "b.cfg");
            var otherSettings = Touch("config", "Draberia", "Other", "c.cfg");
            var state = Touch("install", "DALRITRO.Console.Setup.VSCustomAction.InstallState");
            var tmps = new[] { Touch("install", "a.tmp"), Touch("install", "b.tmp") };
            var kept = new[] { Touch("install", "app.exe"), Touch("install", "a.tmp.txt") };

            // The trailing slash is kept as given: the log line must contain exactly this string.
            NewAction(_install + "/", _log).Uninstall(null);

            Assert.False(Directory.Exists(Path.Combine(_config, "Draberia", "Draberia Enterprise Edition")));
            Assert.False(Directory.Exists(Path.Combine(_config, "Draberia", "Draberia Management Server")));
            Assert.True(File.Exists(otherSettings));
            Assert.False(File.Exists(state));
            Assert.All(tmps, t => Assert.False(File.Exists(t)));
            Assert.All(kept, k => Assert.True(File.Exists(k)));
            // The log is read as UTF-16 and must hold exactly one line: the prefix, a timestamp
            // with milliseconds, then the install path.
            Assert.Matches(@"^\*\*\*MEEConsole\*\*\* \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}: Install Path: "
                + Regex.Escape(_install + "/") + "\r?\n$", File.ReadAllText(_log, Encoding.Unicode));
        }

        [Fact]
        public void UninstallFailsForAnEmptyTargetdirButNotWithoutOneOrForAMissingInstallFolder()
        {
            // An empty targetdir makes Uninstall throw, and the log then records an
            // ArgumentException with the same message followed by its stack trace.
            var ex = Assert.Throws<InstallException>(() => NewAction("", _log).Uninstall(null));
            var logged = File.ReadAllText(_log, Encoding.Unicode);
            Assert.Contains("System.ArgumentException: " + ex.Message, logged);
            Assert.Contains(" at ", logged);

            foreach (var targetdir in new[] { null, Path.Combine(_root, "missing") + "/" })
            {
                // Recreated on each pass because the previous pass deleted it.
                Touch("config", "Draberia", "Draberia Enterprise Edition", "a.cfg");
                NewAction(targetdir, _log).Uninstall(null);
                Assert.False(Directory.Exists(Path.Combine(_config, "Draberia", "Draberia Enterprise Edition")));
            }
        }

        [Fact]
        public void MessagesGoToTheEventLogWithoutAWritableMsilog()
        {
            foreach (var msilog in new[] { null, _install })
            {
                // A unique path makes the expected message unique, so older entries left in the
                // shared event log cannot satisfy the assertion.
                var targetdir = Path.Combine(_root, Guid.NewGuid().ToString("N")) + "/";
                NewAction(targetdir, msilog).Uninstall(null);
                Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(),
                    e => e.Source == "MeeConsoleInstaller" && e.Message == "Install Path: " + targetdir);
            }
        }

        [Fact]
        public void InstallThenRollbackCompletes()
        {
            // Both calls share this Hashtable, so Rollback receives whatever state Install saved
            // in it; the test passes as long as neither call throws.
            var state = new Hashtable();
            NewAction(_install + "/", _log).Install(state);
            NewAction(_install + "/", _log).Rollback(state);
        }
    }
}
