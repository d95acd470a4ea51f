/*
 * A Windows Forms window that finds a hex file and a USB serial port, then builds and runs a batch
 * script that uses them. At construction it picks a "P174" hex file from the current directory and
 * walks the "Ports" device class through SetupAPI, showing the chosen names in read-only text
 * boxes. Clicking Program sets a binary value under the UsbFlags registry key. It then copies
 * Draretra.bat to TempDraretra.bat with the port and file names substituted, and runs the copy
 * while blocking until it exits. Exit deletes the copy and closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;


namespace Add_Reg_Key
{
    /// <summary>
    /// comName and hexFileName are set once at startup and read on each Program click; the text
    /// "Not Detected" in either one blocks programming.
    /// </summary>
    public class AddRegistry : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnProgram;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.ComboBox comboBoxDevices;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxPort;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBoxHex;
        private System.ComponentModel.IContainer components;


        /// <summary>
        /// With a list size of 0 this only reports in ReqSize how many GUIDs the class name maps
        /// to. EnumerateDevices calls it that way first, then again with a sized array.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool SetupDiClassGuidsFromNameA(string ClassName, ref Guid ClassGuidList, uint ClassGuidListSize, ref uint ReqSize);

        /// <summary>
        /// The returned handle owns a native device set. It must be released with
        /// SetupDiDestroyDeviceInfoList, which EnumerateDevices does on each path after the set
        /// opens.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern System.IntPtr SetupDiGetClassDevsA(ref Guid ClassGuid, uint Enumerator, System.IntPtr hwndParent, uint Flags);

        public const int DIGCF_PRESENT = 0x00000002;

        /// <summary>
        /// SP_DEVINFO_DATA is a class, so the native side receives a pointer to its fields rather
        /// than a copy of the struct.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool SetupDiEnumDeviceInfo(System.IntPtr DeviceInfoSet, uint MemberIndex, SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool SetupDiDestroyDeviceInfoList(System.IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern bool SetupDiGetDeviceRegistryPropertyA(System.IntPtr DeviceInfoSet, SP_DEVINFO_DATA DeviceInfoData,
		    uint Property, uint PropertyRegDataType, System.Text.StringBuilder PropertyBuffer, uint PropertyBufferSize, IntPtr RequiredSize);


        /// <summary>
        /// Serves both as the StringBuilder capacity and as the buffer size told to the native
        /// call, so the two stay in step.
        /// </summary>
        public const int MAX_DEV_LEN = 1000;
        public const int SPDRP_FRIENDLYNAME = 0xC;
        public const int SPDRP_DEVICEDESC = 0x00000000;

        [StructLayout(LayoutKind.Sequential)]

        public class SP_DEVINFO_DATA
        {
	        public int cbSize;
	        public Guid  ClassGuid ;
	        public int DevInst;
            public ulong Reserved;
        }

        /// <summary>
        /// Both script names are relative, so they resolve against the process's current directory.
        /// </summary>
        static string batchFile = "Draretra.bat";
        static string tempBatchFile = "TempDraretra.bat";
        private string fullName = "";
        private string comName = "";
        private string hexFileName = "";
        private string targetPath = System.IO.Directory.GetCurrentDirectory();
        /// <summary>
        /// Built when the form is created, so its path is fixed against the current directory at
        /// that moment.
        /// </summary>
        private FileInfo fiTempBatchFile = new FileInfo(tempBatchFile);


        /// <summary>
        /// InitializeComponent must run first because the next three calls write to controls it
        /// creates. GetCOMDevices must precede InitializeFields so the port box shows the detected
        /// name.
        /// </summary>
        public AddRegistry()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            GetHexFiles();
            GetCOMDevices();
            InitializeFields();
        }

        private void GetHexFiles()
        {
            int fileCount = 0;
            string hexName = ""; // Name of Hex file
            string foundHexName = "Not Detected";

            try
            {
                targetPath = System.IO.Directory.GetCurrentDirectory();
                DirectoryInfo dirInfo = new DirectoryInfo(targetPath);
                FileInfo[] fileInfo = dirInfo.GetFiles("*.hex");
                fileCount = fileInfo.GetLength(0);

                // When several files match, the last one in the GetFiles array wins. For example,
                // with P174A.hex and P174B.hex both present, whichever comes later in the array is
                // kept.
                for (int k = 0; k < fileCount; k++)
                {
                    hexName = fileInfo[k].Name;
                    // Names containing batch metacharacters are passed over because the name is
                    // pasted verbatim into the script.
                    if (hexName.StartsWith("P174") && IsBatchSafe(hexName))
                        foundHexName = hexName;
                }

                textBoxHex.Text = foundHexName;
                hexFileName = foundHexName;
            }
            catch
            {
                hexFileName = "Not Detected";
                textBoxHex.Text = hexFileName;
            }
        }

        /// <summary>
        /// Each index reopens the device set through EnumerateDevices. Index is incremented before
        /// the limit check, so the result fetched at index 24 is discarded and only indices 0 to 23
        /// can set a port. Results -3 and -4 neither stop the loop nor set a name.
        /// </summary>
        private void GetCOMDevices()
        {
            System.Text.StringBuilder DeviceName = new System.Text.StringBuilder("");
            string ClassName = "Ports";
            uint Index = 0;
            int result = 0;


            comName = "Not Detected";

            while (true)
            {
                result = AddRegistry.EnumerateDevices(Index, ClassName, DeviceName);
                Index += 1;
                if (result == -2)
                    break;
                else if (result == -1)
                    break;
                else if (Index == 25)
                    break;
                else if (result == 0)
                {
                    fullName = DeviceName.ToString();

                    // A later matching port overwrites an earlier one, and a later unsafe match
                    // resets the result to "Not Detected".
                    if (fullName.StartsWith("USB Serial Port"))
                    {
                        // Takes the whole name inside the brackets, from index 17, the fixed length
                        // of the "USB Serial Port (" prefix: "COM3" or "COM12". A name shorter than
                        // 17 characters throws.
                        comName = fullName.Substring(17).Split(')')[0];

                        if (!IsBatchSafe(comName))
                            comName = "Not Detected";
                    }
                }
            }
        }

        /// <summary>
        /// True when none of the listed cmd.exe special characters appears. An empty string counts
        /// as safe.
        /// </summary>
        private static bool IsBatchSafe(string value)
        {
            return value.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '%', '"', '(', ')' }) < 0;
        }

        /// <summary>
        /// The combo box receives this single fixed entry and is not read anywhere else in the
        /// class.
        /// </summary>
        private void InitializeFields()
        {
            comboBoxDevices.Items.Add("DrareTra Console");
            comboBoxDevices.SelectedIndex = comboBoxDevices.Items.IndexOf("DrareTra Console");
            textBoxPort.Text = comName;
        }

        /// <summary>
        /// Returns 0 with the name in DeviceName, -1 when the index is past the end of the set, -2
        /// when the class yields no GUID, -3 when the set can't be opened, and -4 when neither name
        /// property can be read. The failure paths only reassign the local parameter, so the
        /// caller's builder keeps whatever it held before.
        /// </summary>
        public static int EnumerateDevices(uint DeviceIndex, string ClassName, System.Text.StringBuilder DeviceName)
        {
            uint requiredSize = 0;
            Guid[] Guids = new Guid[1];
            IntPtr DeviceInfoSet;
            SP_DEVINFO_DATA DeviceInfoData = new SP_DEVINFO_DATA();


            #region Get Class GUID
            //First enumeration used to figure out if a ClassName is bad or just empty
            bool result = SetupDiClassGuidsFromNameA(ClassName, ref Guids[0], requiredSize, ref requiredSize);

            if (requiredSize == 0) //Returns 0 if the ClassName is bad or there are no devices in the device set
            {
                DeviceName = new System.Text.StringBuilder("");
                return -2;
            }

            if (!result) //If it returns true then GUID was the correct size for 0 registered devices
            {
                // For example, requiredSize 1 gives a one-element array. Only Guids[0] is used
                // afterwards.
                Guids = new Guid[requiredSize]; //Set GUID size to the returned requiredSize
                result = SetupDiClassGuidsFromNameA(ClassName, ref Guids[0], requiredSize, ref requiredSize);
                //Returns one if our GUID[] was properly sized

                if (!result || requiredSize == 0)
                {
                    DeviceName = new System.Text.StringBuilder("");
                    return -2;
                }
            }
            #endregion

            #region Get Device Handle
            //Get a handle to the array of devices and return -3 on any errors
            DeviceInfoSet = SetupDiGetClassDevsA(ref Guids[0], 0, System.IntPtr.Zero, DIGCF_PRESENT);

            // An invalid handle means the device set could not be opened.
            if (DeviceInfoSet.ToInt64() == -1)
            {
                DeviceName = new System.Text.StringBuilder("");
                return -3;
            }
            #endregion

            #region Enumerate Device Set and Find Device Info
            //Initialize SP_DEV_INFO_DATA structure
            // cbSize, ClassGuid and DevInst take 24 bytes and Windows' Reserved is pointer-sized, so
            // the size is 28 in a 32-bit process and 32 in a 64-bit one.
            DeviceInfoData.cbSize = sizeof(int) * 6 + IntPtr.Size;
            DeviceInfoData.DevInst = 0;
            DeviceInfoData.ClassGuid = Guid.Empty;
            DeviceInfoData.Reserved = 0;

            /*Fills the SP_DEVINFO_DATA structure with device info, returns false when no info
            or the DeviceIndex is Out of Bounds */
            result = SetupDiEnumDeviceInfo(DeviceInfoSet, DeviceIndex, DeviceInfoData);

            // The set is released before returning, so ending the scan by index leaks no handle.
            if (!result)
            {
                SetupDiDestroyDeviceInfoList(DeviceInfoSet);
                DeviceName = new System.Text.StringBuilder("");
                return -1;
            }
            #endregion

            #region Get Name for device
            // Sets the capacity before the call so the native side has MAX_DEV_LEN characters of
            // room to write into.
            DeviceName.Capacity = MAX_DEV_LEN;

            //Get name of the device
            if (!SetupDiGetDeviceRegistryPropertyA(DeviceInfoSet, DeviceInfoData, SPDRP_FRIENDLYNAME, 0, DeviceName, MAX_DEV_LEN, System.IntPtr.Zero))
            {
                /*If SPDRP_FRIENDLYNAME is empty get the SPDRP_DEVICEDESC as a backup to friendly name or
                 diagnose any errors*/

                result = SetupDiGetDeviceRegistryPropertyA(DeviceInfoSet, DeviceInfoData, SPDRP_DEVICEDESC, 0, DeviceName, MAX_DEV_LEN, System.IntPtr.Zero);

                if (!result)
                {
                    SetupDiDestroyDeviceInfoList(DeviceInfoSet);
                    DeviceName = new System.Text.StringBuilder("");
                    return -4;
                }
            }
            #endregion

            SetupDiDestroyDeviceInfoList(DeviceInfoSet);
            return 0;
        }//End EnumerateDevices Function

        /// <summary>
        /// Both checks run before anything changes, so a missing file or port leaves the registry
        /// and the scripts untouched.
        /// </summary>
        private void btnProgram_Click(object sender, System.EventArgs e)
        {
            if (hexFileName == "Not Detected")
            {
                MessageBox.Show("HEX file not available", "ERROR!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (comName == "Not Detected")
            {
                MessageBox.Show("Device not connected", "ERROR!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The registry flag is written before the batch file runs. A registry failure only
            // shows a message; if the batch file can't be written, the script does not start.
            UpdateRegistry();
            if (!UpdateBatchFile())
                return;
            MessageBox.Show("Do not exit this program until batch file is done", "Warning!");
            StartBatchFile();
        }

        /// <summary>
        /// FileInfo.Delete does nothing if the file is absent. Closing the window by other means
        /// skips this deletion.
        /// </summary>
        private void btnExit_Click(object sender, System.EventArgs e)
        {
            fiTempBatchFile.Delete();
            Close();
        }

        /// <summary>
        /// Opens the key under HKEY_LOCAL_MACHINE for writing, which needs administrator rights. If
        /// the key is missing, OpenSubKey returns null and SetValue throws. That exception, or a
        /// permission failure, lands in the catch, and Close is skipped on those paths.
        /// </summary>
        private void UpdateRegistry()
        {
            RegistryKey usbFlagsKey = Registry.LocalMachine;

            try
            {
                usbFlagsKey = usbFlagsKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\UsbFlags", true);
                usbFlagsKey.SetValue("IgnoreHWSerNum04036001", new byte[] {0x01}, RegistryValueKind.Binary);
                usbFlagsKey.Close();
            }
            catch
            {
                MessageBox.Show("Please Install Device Driver", "Error: Registry Key Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// Replaces every occurrence of the two literals on each line, matching case exactly. For
        /// example, "prog COM2 P174V120.hex" with COM5 and P174V130.hex becomes "prog COM5
        /// P174V130.hex", but "COM20" would also become "COM50". Returns true only when the whole
        /// copy succeeds.
        /// </summary>
        private bool UpdateBatchFile()
        {
            try
            {
                // Draretra.bat is resolved against the current directory, the same folder
                // GetHexFiles searches.
                using (StreamReader reader = File.OpenText(batchFile))
                using (StreamWriter tempWriter = fiTempBatchFile.CreateText())
                {
                    string line = null;

                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Replace("COM2", comName);
                        line = line.Replace("P174V120.hex", hexFileName);
                        tempWriter.WriteLine(line);
                    }

                    tempWriter.Close();
                }
            }
            catch
            {
                // Any read or write failure gives this message, and both files are closed.
                MessageBox.Show("File in use, close program and try again", "ERROR!!!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// WaitForExit runs on the UI thread, so the form stops responding until the script ends;
        /// this is why the warning appears first. Close releases the process handle.
        /// </summary>
        private void StartBatchFile()
        {
            Process batchProcess = new Process();

            batchProcess.StartInfo.FileName = tempBatchFile;
            batchProcess.Start();
            batchProcess.WaitForExit();
            batchProcess.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnProgram = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.comboBoxDevices = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxHex = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnProgram
            // 
            this.btnProgram.Location = new System.Drawing.Point(243, 21);
            this.btnProgram.Name = "btnProgram";
            this.btnProgram.Size = new System.Drawing.Size(80, 37);
            this.btnProgram.TabIndex = 0;
            this.btnProgram.Text = "Program";
            this.btnProgram.UseVisualStyleBackColor = true;
            this.btnProgram.Click += new System.EventHandler(this.btnProgram_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(243, 83);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(80, 38);
            this.btnExit.TabIndex = 1;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // comboBoxDevices
            // 
            this.comboBoxDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDevices.FormattingEnabled = true;
            this.comboBoxDevices.Location = new System.Drawing.Point(58, 100);
            this.comboBoxDevices.Name = "comboBoxDevices";
            this.comboBoxDevices.Size = new System.Drawing.Size(121, 21);
            this.comboBoxDevices.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(8, 103);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(44, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Device:";
            // 
            // textBoxPort
            // 
            this.textBoxPort.Location = new System.Drawing.Point(58, 21);
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.ReadOnly = true;
            this.textBoxPort.Size = new System.Drawing.Size(121, 20);
            this.textBoxPort.TabIndex = 7;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(29, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Port:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(26, 64);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(26, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "File:";
            // 
            // textBoxHex
            // 
            this.textBoxHex.Location = new System.Drawing.Point(58, 61);
            this.textBoxHex.Name = "textBoxHex";
            this.textBoxHex.ReadOnly = true;
            this.textBoxHex.Size = new System.Drawing.Size(121, 20);
            this.textBoxHex.TabIndex = 10;
            // 
            // AddRegistry
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(341, 149);
            this.Controls.Add(this.textBoxHex);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBoxPort);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBoxDevices);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnProgram);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddRegistry";
            this.Text = "Console Programmer";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
