/*
 * Checks the update rules one at a time. Version patterns from Setting.ini are judged through
 * JobTests.CheckVersion. HexFile's handling of extended addresses and a bad checksum is checked
 * directly. A write beyond a 1 KiB flash must fail with the bar at 0. The host must fail to
 * connect to a port without the device script, and must time out on the erase when the script is
 * frozen.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ISP;
using Xunit;

namespace FwUpdate.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("", true)]
        [InlineData("CheckVersion=2.0", true)]
        [InlineData("CheckVersion=*.*.*.*\nCheckVersion=1.1.*.*", false)]
        public void VersionCheck_PassesWithNoPatterns_SkipsOtherLengths_NeedsEveryPattern(string settings, bool passes)
        {
            Assert.Equal(passes ? "Initialization..." : JobTests.VersionError, JobTests.CheckVersion(settings).Item1);
        }

        [Fact]
        public void HexFile_FollowsExtendedAddresses_RefusesABadChecksum()
        {
            using (Device device = new Device(start: false))
            {
                // Type 02 with 0x1000 sets base 0x10000, so AA BB go to 0x10010; type 04 with
                // 0x0001 keeps base 0x10000 for CC DD, giving sixteen bytes from 0x10000.
                HexFile hexFile = new HexFile(device.WriteFile("a.hex", ":020000021000EC\n:02001000AABB89\n:020000040001F9\n:02000000CCDD55\n:00000001FF\n"));
                Assert.Equal(0x10000u, hexFile.StartAddress);
                Assert.Equal(new byte[] { 0xCC, 0xDD }.Concat(Enumerable.Repeat((byte)0xFF, 14)).Concat(new byte[] { 0xAA, 0xBB }), hexFile.Data);

                FormatException error = Assert.Throws<FormatException>(() => new HexFile(device.WriteFile("b.hex", ":02000000CCDD55\n:02000000CCDD56\n")));
                Assert.Contains("Line 2", error.Message);
            }
        }

        [Fact]
        public void WritePastTheFlash_ShowsTheWriteError_WithTheBarAt0()
        {
            // One KiB of flash ends at 0x400, so the write at 0x800 is refused.
            using (Device device = new Device(flashKiB: 1))
            {
                UpdateProgressForm form = JobTests.Show(device, new ISPHost());
                Label label = form.Controls.OfType<Label>().Single();
                Device.Until(() => label.Text.Contains("failed"), 10);
                // The write step's text with the address in eight hex digits, plus the IOException
                // message.
                Assert.Equal("Write Program at 0x00000800 failed: refused", label.Text);
                // The error is raised with progress 0.
                Assert.Equal(0, form.Controls.OfType<ProgressBar>().Single().Value);
                form.Close();
            }
        }

        [Fact]
        public void NoDevice_DoesNotConnect_ASilentOne_FailsTheErase()
        {
            using (Device device = new Device())
            {
                ISPHost host = new ISPHost();
                // COM9 has no script behind it, so connecting fails.
                Assert.False(host.ConnectDevice4TP("COM9"));
                Assert.True(host.ConnectDevice4TP("COM5"));
                // SIGSTOP freezes the script with the port still open, so the erase request gets
                // no answer within the one-second read timeout.
                Process.Start("kill", "-STOP " + device.Process.Id).WaitForExit();
                OnProgressEventArgs error = null;
                ManualResetEvent done = new ManualResetEvent(false);
                // The handler runs on the flash thread; the event hands the result to the test
                // thread.
                host.OnProgress += (sender, args) =>
                {
                    if (args.Command == ISP_Message.MSG_ERROR)
                    {
                        error = args;
                        done.Set();
                    }
                };
                host.Update(new HexFile(device.WriteFile("firmware.hex", JobTests.Image)));
                // Five seconds allows for the one-second timeout.
                Assert.True(done.WaitOne(5000));
                Assert.Equal("Erase Chip failed: no answer", error.MessageText);
                host.DisconnectDevice();
            }
        }
    }
}
