/*
 * Gives each test a fresh temporary folder as the process's current directory, so files at
 * relative paths land there. When asked, it starts the Python device script on COM5 with a flash
 * size in KiB. It captures the script's output into a log guarded by a lock, and waits for the
 * script to create the COM5 file. Until pumps window messages while polling, and Dispose stops the
 * script and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FwUpdate.Tests
{
    /// <summary>
    /// The bootloader stand-in (stubs/device.py) on COM5 in a new folder, which becomes the working
    /// folder, so that the program's SerialPort("COM5") opens it.
    /// </summary>
    public sealed class Device : IDisposable
    {
        /// <summary>
        /// Four folders up from the test output folder, where the stubs folder is expected.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly Process Process;
        private readonly StringWriter _log = new StringWriter();

        public Device(int flashKiB = 64, bool start = true)
        {
            Directory.CreateDirectory(Folder);
            // Changes the directory for the whole process, so tests using Device cannot run in
            // parallel.
            Environment.CurrentDirectory = Folder;
            if (!start)
            {
                return;
            }
            Process = Process.Start(new ProcessStartInfo("python3", String.Format("-u \"{0}/stubs/device.py\" COM5 {1}", Root, flashKiB))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            });
            // Output arrives on another thread, hence the lock shared with Log.
            Process.OutputDataReceived += (sender, e) => { lock (_log) _log.WriteLine(e.Data); };
            Process.BeginOutputReadLine();
            // Gives up silently after ten seconds; the constructor does not fail if the port file
            // never appears.
            Until(() => File.Exists(Path.Combine(Folder, "COM5")), 10);
        }

        public string[] Log
        {
            // Splitting on '\n' and trimming removes carriage returns; the last element is empty.
            get { lock (_log) return _log.ToString().Split('\n').Select(line => line.Trim()).ToArray(); }
        }

        public string WriteFile(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Pumps the window messages of this thread until the condition holds or the time is up.
        /// </summary>
        public static void Until(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Returns without error on timeout, so callers check the condition again afterwards.
            while (!condition() && DateTime.Now < end)
            {
                // Lets the form's timers and events run on the test thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            if (Process != null && !Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit();
            }
            // Runs even when no script was started.
            Directory.Delete(Folder, true);
        }
    }
}
