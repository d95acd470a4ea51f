/*
 * Checks what an AddRegistry window shows once built: the COM port taken from a USB serial device
 * name, a hex file found in the current folder, and the device label. Each test writes files into
 * its temporary folder or a device list through Ports, then reads control text through Box; two
 * tests call EnumerateDevices directly and check its negative return codes.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Add_Reg_Key.Tests
{
    public class DetectionTests : TempFolder
    {
        [Fact]
        public void StartOpensTheWindowWithPortFileAndDevice()
        {
            File.WriteAllText("P174V130.hex", "");
            Ports("USB Serial Port (COM3)");

            // Start also shows the window, so Visible is true here, unlike a form made with new
            // alone.
            using (AddRegistry form = Start())
            {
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
            // One name holds an ampersand and the other lacks the leading P, so neither is chosen.
            File.WriteAllText("P174&V1.hex", "");
            File.WriteAllText("X174V1.hex", "");

            using (AddRegistry form = new AddRegistry())
                Assert.Equal("Not Detected", Box(form, "textBoxHex"));
        }

        [Fact]
        public void TwoDigitUsbPortIsFoundPastABlankNameAndAnotherPort()
        {
            // The blank entry and the non-USB port must be skipped, and both digits kept, giving
            // COM12 rather than COM1.
            Ports("", "Communications Port (COM1)", "USB Serial Port (COM12)");

            using (AddRegistry form = new AddRegistry())
                Assert.Equal("COM12", Box(form, "textBoxPort"));
        }

        [Fact]
        public void NoUsbDeviceLeavesThePortNotDetected()
        {
            Ports("Communications Port (COM1)");

            using (AddRegistry form = new AddRegistry())
                Assert.Equal("Not Detected", Box(form, "textBoxPort"));
        }

        [Fact]
        public void UnreadableDeviceListGivesMinusThreeAndNoPort()
        {
            // The named file is never created, so reading the device list fails.
            Environment.SetEnvironmentVariable("SETUPAPI_PORTS", Path.Combine(folder, "missing.txt"));

            Assert.Equal(-3, AddRegistry.EnumerateDevices(0, "Ports", new StringBuilder()));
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
