/*
 * Drives the update window over a four-byte image, with test parallelization disabled because
 * Device changes the current directory and the tests share fixed paths. One test runs the start
 * script with no device and checks that the taskbar is hidden and then shown again. CheckVersion
 * plants a Setting.ini and a resident executable with a known version, then reports what the
 * window did. FlashRun is a class fixture that performs one full update once. FlashTests then
 * checks the flash contents, the label texts and the single HUD reset from that run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ISP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FwUpdate.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The type 04 record sets base 0 and the data record puts 01 02 03 04 at 0x0800, so the
        /// image is four bytes starting at 0x800.
        /// </summary>
        public const string Image = ":020000040000FA\n:0408000001020304EA\n:00000001FF\n";
        /// <summary>
        /// The label text expected when the version check fails.
        /// </summary>
        public const string VersionError = "更新失敗（版本錯誤）,請退出SD卡...";
        /// <summary>
        /// A path from the drive root, where CheckVersion places the executable whose version is
        /// checked.
        /// </summary>
        const string ResidentApplication = @"\ResidentFlash\EL828\EL828.exe";

        public static UpdateProgressForm Show(Device device, ISPHost host)
        {
            // Must be set before the form is created, so settings and the image are looked up in
            // the device folder.
            SystemConfig.SearchPath = device.Folder;
            UpdateProgressForm form = new UpdateProgressForm(host, new HexFile(device.WriteFile("firmware.hex", Image)));
            form.Show();
            return form;
        }

        [Fact]
        public void Start_HidesTheTaskbar_EndsWithoutADevice_ShowsItAgain()
        {
            using (Device device = new Device(start: false))
            {
                ProcessStartInfo start = new ProcessStartInfo("bash", String.Format("\"{0}/stubs/start.sh\" \"{1}\"", Device.Root, device.WriteFile("firmware.hex", Image)))
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                // The environment variables tell the script to run without a device and in the
                // test folder.
                start.EnvironmentVariables["NO_DEVICE"] = "1";
                start.EnvironmentVariables["RUN_DIR"] = device.Folder;
                using (Process process = Process.Start(start))
                {
                    // Reading standard error to the end before waiting keeps the script from
                    // blocking on a full pipe.
                    string[] calls = process.StandardError.ReadToEnd().Split('\n').Where(line => line.StartsWith("coredll: ShowWindow")).ToArray();
                    Assert.True(process.WaitForExit(60000));
                    // Exactly two calls are expected: hide with 0, then show with 1.
                    Assert.Equal(new[] { "coredll: ShowWindow(0x1, 0)", "coredll: ShowWindow(0x1, 1)" }, calls);
                }
            }
        }

        /// <summary>
        /// Shows the update window with these settings and a copy of Update.exe (file version
        /// 1.0.0.0) as the resident application, and runs it until no timer is left. Gives the
        /// text after Load, whether the Close button came and the steps the host raised.
        /// </summary>
        public static Tuple<string, bool, string> CheckVersion(string settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ResidentApplication));
            // Copies the assembly that holds UpdateProgressForm, so the resident file's version is
            // 1.0.0.0.
            File.Copy(typeof(UpdateProgressForm).Assembly.Location, ResidentApplication, true);
            try
            {
                using (Device device = new Device(start: false))
                {
                    device.WriteFile("Setting.ini", settings);
                    ISPHost host = new ISPHost();
                    List<ISP_Message> steps = new List<ISP_Message>();
                    host.OnProgress += (sender, args) => { lock (steps) steps.Add(args.Command); };
                    UpdateProgressForm form = Show(device, host);
                    // Read right after Show, so this is the text Load left.
                    string text = form.Controls.OfType<Label>().Single().Text;
                    Button close = form.Controls.OfType<Button>().Single();
                    ProgressBar bar = form.Controls.OfType<ProgressBar>().Single();
                    // A pass starts flashing a second later and, with no device on COM5, the
                    // window closes; a failure runs timer1 for three ticks.
                    Device.Until(() => form.IsDisposed || bar.Value == 3, 6);
                    // False when a passing check has already closed the window.
                    bool closeShown = !form.IsDisposed && close.Visible;
                    close.PerformClick();
                    Assert.True(form.IsDisposed);
                    // An update started on the unconnected host would raise its steps by now.
                    Device.Until(() => false, 0.5);
                    // The steps are joined with commas, giving "" when the host raised none.
                    lock (steps) return Tuple.Create(text, closeShown, String.Join(",", steps));
                }
            }
            finally
            {
                File.Delete(ResidentApplication);
            }
        }

        [Fact]
        public void VersionCheck_Passes()
        {
            // Pattern 1.0.*.* matches version 1.0.0.0.
            Assert.Equal(Tuple.Create("Initialization...", false, ""), CheckVersion("CheckVersion=1.0.*.*"));
        }

        [Fact]
        public void VersionCheck_Fails_ShowsClose()
        {
            // Major part 2 does not match version 1.0.0.0.
            Assert.Equal(Tuple.Create(VersionError, true, ""), CheckVersion("CheckVersion=2.*.*.*"));
        }
    }

    /// <summary>
    /// One update against the bootloader stand-in with the stick already removed, run to its end:
    /// the flash, then the HUD controller's reset.
    /// </summary>
    public class FlashRun : IDisposable
    {
        /// <summary>
        /// Starts the device script with the default 64 KiB flash.
        /// </summary>
        public readonly Device Device = new Device();
        public readonly List<string> Texts = new List<string>();
        public readonly byte[] Flash;

        public FlashRun()
        {
            // With no Update.exe on the stick path, the window takes the stick as already removed.
            if (File.Exists(@"\USB Disk\Update.exe"))
            {
                File.Delete(@"\USB Disk\Update.exe");
            }
            UpdateProgressForm form = JobTests.Show(Device, new ISPHost());
            Label label = form.Controls.OfType<Label>().Single();
            label.TextChanged += (sender, e) => Texts.Add(label.Text);
            // Waits up to twenty seconds for the script to log the HUD reset.
            Device.Until(() => Device.Log.Contains("device: RESET HUD"), 20);
            // A second reset would come a second after the first.
            Device.Until(() => false, 2.5);
            Texts.Add(label.Text);
            form.Close();
            // COM5.bin holds the flash contents the script wrote.
            Flash = File.ReadAllBytes(Path.Combine(Device.Folder, "COM5.bin"));
        }

        public void Dispose()
        {
            Device.Dispose();
        }
    }

    public class FlashTests : IClassFixture<FlashRun>
    {
        private readonly FlashRun _run;

        public FlashTests(FlashRun run)
        {
            _run = run;
        }

        [Fact]
        public void Flash_ErasesThenWritesTheImage()
        {
            // The image's four bytes land at 0x800, their address in the image.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, _run.Flash.Skip(0x800).Take(4));
            // The byte after the image stays erased at 0xFF.
            Assert.Equal(0xFF, _run.Flash[0x804]);
            // Distinct keeps each text's first appearance, collapsing repeated progress updates
            // into one step each.
            Assert.Equal(new[] { "Start...", "Erase Chip...", "Erase Chip... Success", "Write Program...", "Write Program... Success" },
                _run.Texts.Distinct().Take(5));
        }

        [Fact]
        public void AfterSuccess_ResetsTheHudOnce()
        {
            Assert.Equal("Update Success and Remove USB ...", _run.Texts.Last());
            // Exactly one reset line is allowed in the log.
            Assert.Single(_run.Device.Log, line => line == "device: RESET HUD");
        }
    }
}
