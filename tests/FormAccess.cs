using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CylaTo;
using Xunit;

// The tests share the registry, the form's display and the board stand-in's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlashWriter.Tests
{
    /// <summary>
    /// Starts FormMain the way Program does, from the folder that holds flash.dat, and reaches
    /// its private members.
    /// </summary>
    static class FormAccess
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        public static string Output
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Path of a sample file under tests/data, as copied to the output.
        /// </summary>
        public static string Sample(string file)
        {
            return Path.Combine(Output, "data", file);
        }

        public static FormMain NewForm()
        {
            Environment.CurrentDirectory = Output;
            FormMain form = new FormMain();
            form.Show();
            return form;
        }

        public static T Get<T>(FormMain form, string name)
        {
            return (T)typeof(FormMain).GetField(name, Private).GetValue(form);
        }

        public static void Set(FormMain form, string name, object value)
        {
            typeof(FormMain).GetField(name, Private).SetValue(form, value);
        }

        public static object Call(FormMain form, string name, params object[] args)
        {
            return typeof(FormMain).GetMethod(name, Private).Invoke(form, args);
        }

        /// <summary>
        /// Pumps the form's messages until the write has finished and Write is enabled again.
        /// </summary>
        public static string WaitForWrite(FormMain form)
        {
            Button write = Get<Button>(form, "buttonWrite");
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!write.Enabled && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return Get<Label>(form, "labelMessage").Text;
        }
    }

    /// <summary>
    /// Runs stubs/device.py on /dev/ttyUSB0 for one test.
    /// </summary>
    sealed class Board : IDisposable
    {
        public const string Port = "/dev/ttyUSB0";
        readonly Process _process;
        readonly string _capture = Path.GetTempFileName();

        public Board(string modelCode)
        {
            string device = Path.Combine(FormAccess.Output, "device.py");
            _process = Process.Start(new ProcessStartInfo("python3", device + " " + Port + " " + _capture + " " + modelCode) { UseShellExecute = false });
            for (int i = 0; i < 500 && !File.Exists(Port); i++) Thread.Sleep(10);
        }

        /// <summary>
        /// Ends the stand-in and returns every byte it received.
        /// </summary>
        public byte[] Stop()
        {
            if (!_process.HasExited)
            {
                Process.Start("kill", _process.Id.ToString()).WaitForExit();
                _process.WaitForExit();
            }
            return File.ReadAllBytes(_capture);
        }

        public void Dispose()
        {
            Stop();
            File.Delete(_capture);
        }
    }
}
