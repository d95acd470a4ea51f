using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Add_Reg_Key.Tests
{
    /// <summary>
    /// Each test runs in a new temporary current folder, the folder AddRegistry searches, with the
    /// device list of the setupapi.dll stand-in named by SETUPAPI_PORTS.
    /// </summary>
    public class DetectionTests : IDisposable
    {
        private string oldDirectory = Directory.GetCurrentDirectory();
        protected string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DetectionTests()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("SETUPAPI_PORTS", null);
            Directory.SetCurrentDirectory(oldDirectory);
            Directory.Delete(folder, true);
        }

        protected void Ports(params string[] names)
        {
            File.WriteAllLines("ports.txt", names);
            Environment.SetEnvironmentVariable("SETUPAPI_PORTS", Path.Combine(folder, "ports.txt"));
        }

        protected static string Box(Form form, string name)
        {
            return form.Controls[name].Text;
        }

        [Fact]
        public void StartOpensTheWindowWithPortFileAndDevice()
        {
            File.WriteAllText("P174V130.hex", "");
            Ports("USB Serial Port (COM3)");

            using (AddRegistry form = new AddRegistry())
            {
                form.Show();
                Assert.True(form.Visible);
                Assert.Equal("Console Programmer", form.Text);
                Assert.Equal("COM3", Box(form, "textBoxPort"));
                Assert.Equal("P174V130.hex", Box(form, "textBoxHex"));
                Assert.Equal("DrareTra Console", Box(form, "comboBoxDevices"));
            }
        }

        [Fact]
        public void HexNamesWithAMetacharacterOrWithoutThePrefixArePassedOver()
        {
            File.WriteAllText("P174&V1.hex", "");
            File.WriteAllText("X174V1.hex", "");

            using (AddRegistry form = new AddRegistry())
                Assert.Equal("Not Detected", Box(form, "textBoxHex"));
        }

        [Fact]
        public void UsbPortIsFoundPastABlankNameAndAnotherPort()
        {
            Ports("", "Communications Port (COM1)", "USB Serial Port (COM4)");

            using (AddRegistry form = new AddRegistry())
                Assert.Equal("COM4", Box(form, "textBoxPort"));
        }

        [Fact]
        public void NoUsbDeviceLeavesThePortNotDetected()
        {
            Ports("Communications Port (COM1)");

            using (AddRegistry form = new AddRegistry())
                Assert.Equal("Not Detected", Box(form, "textBoxPort"));
        }

        [Fact]
        public void UnknownClassNameGivesMinusTwo()
        {
            Assert.Equal(-2, AddRegistry.EnumerateDevices(0, "NoSuchClass", new StringBuilder()));
        }
    }
}
