using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Add_Reg_Key.Tests
{
    /// <summary>
    /// Runs each test in a new temporary current folder, the folder AddRegistry searches, with the
    /// device list of the setupapi.dll stand-in named by SETUPAPI_PORTS.
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        private string oldDirectory = Directory.GetCurrentDirectory();
        protected string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected TempFolder()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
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

        // Opens the window as Main does.
        protected static AddRegistry Start()
        {
            AddRegistry form = new AddRegistry();
            form.Show();
            return form;
        }

        protected static string Box(Form form, string name)
        {
            return form.Controls[name].Text;
        }
    }
}
