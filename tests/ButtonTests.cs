using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Add_Reg_Key.Tests
{
    /// <summary>
    /// Presses Program and Exit in a folder holding Draretra.bat and a hex file, with a USB Serial
    /// Port listed and the UsbFlags key made in a registry of the test's own.
    /// </summary>
    public class ButtonTests : TempFolder
    {
        const string usbFlags = @"SYSTEM\CurrentControlSet\Control\UsbFlags";
        private List<string> captions = new List<string>();

        static ButtonTests()
        {
            // Mono reads this once, at the first use of the registry: never the machine's own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public ButtonTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Draretra.bat"), "Draretra.bat");
            File.WriteAllText("P174V130.hex", "");
            Ports("USB Serial Port (COM3)");
            Registry.LocalMachine.CreateSubKey(usbFlags).Close();
        }

        // Presses the button, closing each message box it shows and keeping its caption.
        private void Press(AddRegistry form, string button)
        {
            using (Timer timer = new Timer())
            {
                timer.Interval = 50;
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        captions.Add(box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                ((Button)form.Controls[button]).PerformClick();
            }
        }

        [Fact]
        public void ProgramSetsTheFlagAndWritesTheBatchFile()
        {
            using (AddRegistry form = Start())
            {
                // Mono will not start a file without an execute bit: the launch stops there.
                Assert.Throws<Win32Exception>(() => Press(form, "btnProgram"));
            }

            Assert.Equal(new byte[] { 0x01 }, Registry.LocalMachine.OpenSubKey(usbFlags).GetValue("IgnoreHWSerNum04036001"));
            string batch = File.ReadAllText("TempDraretra.bat");
            Assert.Contains("P174V130.hex", batch);
            Assert.Contains("COM3", batch);
            Assert.DoesNotContain("P174V120.hex", batch);
            Assert.DoesNotContain("COM2", batch);
            Assert.Equal(new[] { "Warning!" }, captions);
        }

        [Fact]
        public void ExitDeletesTheBatchFileAndCloses()
        {
            File.WriteAllText("TempDraretra.bat", "");
            AddRegistry form = Start();

            Press(form, "btnExit");

            Assert.False(File.Exists("TempDraretra.bat"));
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void ProgramWithoutHexFileOrPortWritesNothing()
        {
            File.Delete("P174V130.hex");
            using (AddRegistry form = Start())
                Press(form, "btnProgram");
            Ports("Communications Port (COM1)");
            File.WriteAllText("P174V130.hex", "");
            using (AddRegistry form = Start())
                Press(form, "btnProgram");

            Assert.Equal(new[] { "ERROR!", "ERROR!" }, captions);
            Assert.False(File.Exists("TempDraretra.bat"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(usbFlags).GetValue("IgnoreHWSerNum04036001"));
        }

        [Fact]
        public void ProgramWithoutUsbFlagsKeyStillWritesTheBatchFile()
        {
            Registry.LocalMachine.DeleteSubKeyTree(usbFlags);

            using (AddRegistry form = Start())
                Assert.Throws<Win32Exception>(() => Press(form, "btnProgram"));

            Assert.Equal(new[] { "Error: Registry Key Not Found", "Warning!" }, captions);
            Assert.True(File.Exists("TempDraretra.bat"));
        }

        [Fact]
        public void ProgramWithoutTemplateRunsNoBatchFile()
        {
            File.Delete("Draretra.bat");

            // The launch would throw, as the batch file is missing.
            using (AddRegistry form = Start())
                Press(form, "btnProgram");

            Assert.Equal(new[] { "ERROR!!!" }, captions);
        }
    }
}
