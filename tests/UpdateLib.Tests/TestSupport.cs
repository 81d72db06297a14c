using System;
using System.IO;
using System.Linq;
using System.Text;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Utilities;
using Xunit;

// The library keeps process-wide state (logger, product list, caches): run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateLib.Tests
{
    /// <summary>
    /// Test files: temporary folders and files coded the way the library reads them.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// Every test folder lives under this one root, so the fixture's Dispose removes them all
        /// at once.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "UpdateLibTests");

        public static string NewFolder()
        {
            // Format "N" gives 32 hex digits without dashes, a new name on each call.
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The text coded byte-wise with XOR 13, as FileDecrypt reads it.
        /// </summary>
        public static byte[] Coded(string text)
        {
            // XOR with the same key is its own inverse, so coding twice gives the text back. For
            // example, 0x41 ^ 13 = 0x4C, and 0x4C ^ 13 = 0x41.
            return Encoding.UTF8.GetBytes(text).Select(b => (byte)(b ^ 13)).ToArray();
        }

        public static void WriteCoded(string path, string text)
        {
            File.WriteAllBytes(path, Coded(text));
        }

        /// <summary>
        /// Copies a file whose path the code joins with '\' to where a reader that takes the
        /// path as a URL opens it ('\' separates folders in a URL, under Mono too).
        /// </summary>
        /// <returns>The path the URL reader opens.</returns>
        public static string CopyToUrlPath(string path)
        {
            string urlPath = new Uri(path).LocalPath;
            // Where the URL path equals the path, the file is already in place and no copy is
            // made.
            if (urlPath != path)
            {
                File.Copy(path, urlPath, true);
            }
            return urlPath;
        }

        /// <summary>
        /// The lines of a log file, which the logger codes with XOR 13; the logger may still have it open.
        /// </summary>
        public static string[] DecodedLogLines(string logFile)
        {
            // Flushes the trace listeners so that lines written through them are in the file
            // before it is read.
            System.Diagnostics.Trace.Flush();
            // FileShare.ReadWrite lets this open succeed while the logger still holds the file for
            // writing.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
            {
                // Split on '\n' with '\r' trimmed, so both line endings work. Each line is decoded
                // with key 13 by itself.
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => Cryption.Crypt(line.TrimEnd('\r'), 13)).ToArray();
            }
        }

        private static string AsideSettingsFolder => UpdateManagerConstants.SettingsFolder + ".UpdateLibTests";

        /// <summary>
        /// Sets an existing settings folder aside, so that the tests start as on a fresh machine.
        /// </summary>
        /// <returns>The outermost folder of the settings folder's path that does not exist now.</returns>
        public static string SetSettingsFolderAside()
        {
            if (Directory.Exists(UpdateManagerConstants.SettingsFolder))
            {
                // Moved rather than deleted, so RestoreSettingsFolder can put it back.
                Directory.Move(UpdateManagerConstants.SettingsFolder, AsideSettingsFolder);
            }
            string missing = null;
            // Walks up until a folder exists. For example, with A\B\C wanted and only A present,
            // this returns A\B. Deleting that later removes only what the tests created.
            for (var folder = new DirectoryInfo(UpdateManagerConstants.SettingsFolder); folder != null && !folder.Exists; folder = folder.Parent)
            {
                missing = folder.FullName;
            }
            return missing;
        }

        /// <summary>
        /// Deletes the folder that SetSettingsFolderAside named, once the tests created it,
        /// and puts the settings folder that was set aside back.
        /// </summary>
        public static void RestoreSettingsFolder(string missing)
        {
            if (missing != null && Directory.Exists(missing))
            {
                Directory.Delete(missing, true);
            }
            // When the folder was set aside, missing is the settings folder itself. After the
            // delete above, the move target is free and its parent exists.
            if (Directory.Exists(AsideSettingsFolder))
            {
                Directory.Move(AsideSettingsFolder, UpdateManagerConstants.SettingsFolder);
            }
        }
    }

    /// <summary>
    /// Opens the logger as the Update Manager programs do, which creates the settings folder,
    /// and removes what the tests left there and in the temporary folders.
    /// </summary>
    public sealed class SettingsFolderFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder is set aside before
        /// OpenLogger creates a new one.
        /// </summary>
        private readonly string missing = TestFiles.SetSettingsFolderAside();

        public SettingsFolderFixture()
        {
            Logger.DefaultInstance.OpenLogger("UpdateLibTests");
        }

        public void Dispose()
        {
            // Closes the log file first so it is not held open while its folder is deleted.
            Logger.DefaultInstance.CloseLogger();
            TestFiles.RestoreSettingsFolder(missing);
            if (Directory.Exists(TestFiles.Root))
            {
                Directory.Delete(TestFiles.Root, true);
            }
        }
    }
}

namespace UpdateLib.Tests
{
    using System.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// Registry keys of installed products, removed again by Dispose.
    /// </summary>
    internal sealed class TestRegistryKey : IDisposable
    {
        private readonly string path;

        public TestRegistryKey(string path, params string[] nameValuePairs)
        {
            this.path = path;
            // Writes under HKEY_LOCAL_MACHINE, which needs write access there. CreateSubKey also
            // opens a key that already exists.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                // Arguments come as name, value pairs. An odd count fails on the missing value.
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    key.SetValue(nameValuePairs[i], nameValuePairs[i + 1]);
                }
            }
        }

        public void Dispose()
        {
            // With false, a key that is already gone raises no exception.
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }
    }

    /// <summary>
    /// Runs code on a thread of its own. Mono keeps a named mutex that a thread closed
    /// without releasing until that thread ends, as another program's mutex would end.
    /// </summary>
    internal static class TestThreads
    {
        public static T Run<T>(Func<T> action)
        {
            T result = default(T);
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            // Joins before reading result, so the value set on the other thread is seen.
            thread.Join();
            if (error != null)
            {
                // Wrapped rather than rethrown, so the original exception keeps its stack trace as
                // the inner exception.
                throw new AggregateException(error);
            }
            return result;
        }

        /// <summary>
        /// Holds the named mutexes on another thread, as a running program does, until disposed.
        /// </summary>
        public static IDisposable HoldMutexes(params string[] names)
        {
            var release = new ManualResetEvent(false);
            var held = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                var mutexes = names.Select(n => new Mutex(true, n)).ToList();
                // Set only after every mutex is created, so HoldMutexes returns with all of them
                // held.
                held.Set();
                release.WaitOne();
                // A mutex can only be released by the thread that owns it, so release and close
                // happen here.
                mutexes.ForEach(m => { m.ReleaseMutex(); m.Close(); });
            });
            thread.Start();
            held.WaitOne();
            // Dispose waits for the thread to end, so the mutexes are gone once it returns.
            return new Release(() => { release.Set(); thread.Join(); });
        }

        private sealed class Release : IDisposable
        {
            private readonly Action action;

            public Release(Action action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                action();
            }
        }
    }
}

namespace UpdateLib.Tests
{
    using System.Windows.Forms;

    /// <summary>
    /// Acts on a modal dialog once it is open; the timer ticks in the dialog's message loop.
    /// </summary>
    internal static class TestDialogs
    {
        public static void WhenShown<T>(Action<T> action) where T : Form
        {
            // A Windows Forms timer ticks on the thread's message loop, which a modal ShowDialog
            // keeps pumping.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // Takes the last visible form of the type, the newest dialog open.
                T dialog = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
                if (dialog != null)
                {
                    // Stopped before the action runs, so a modal loop that the action opens cannot
                    // tick it again.
                    timer.Stop();
                    timer.Dispose();
                    action(dialog);
                }
            };
            timer.Start();
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Single throws unless exactly one control has the name.
            return (T)parent.Controls.Find(name, true).Single();
        }
    }
}
