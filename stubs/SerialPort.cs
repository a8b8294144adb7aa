// Stand-in for System.IO.Ports.SerialPort, compiled in only when not on Windows. Mono's own
// SerialPort can't run the form here: setting ReceivedBytesThreshold throws, opening a
// pseudo-terminal with RtsEnable throws, and DataReceived is never raised. This one opens
// PortName as a file through libc, polls it on a background thread and raises DataReceived.
// Baud rate, RTS, timeouts and threshold are kept and not applied.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.IO.Ports
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPort : Component
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;

        private readonly Queue<byte> _received = new Queue<byte>();
        private int _fd = -1;
        private Thread _reader;
        private volatile bool _reading;

        public SerialPort(IContainer container)
        {
            container.Add(this);
        }

        public int BaudRate { get; set; }
        public string PortName { get; set; }
        public bool RtsEnable { get; set; }
        public int ReceivedBytesThreshold { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public bool IsOpen { get { return _fd >= 0; } }

        public event SerialDataReceivedEventHandler DataReceived;

        public static string[] GetPortNames()
        {
            List<string> names = new List<string>(Directory.GetFiles("/dev", "ttyUSB*"));
            names.AddRange(Directory.GetFiles("/dev", "ttyACM*"));
            return names.ToArray();
        }

        public void Open()
        {
            if (IsOpen) throw new InvalidOperationException("The port is already open.");
            int fd = open(PortName, O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (fd < 0) throw new IOException("Can't open " + PortName + ": errno " + Marshal.GetLastWin32Error());
            _fd = fd;
            _reading = true;
            _reader = new Thread(Poll) { IsBackground = true };
            _reader.Start();
        }

        public void Close()
        {
            if (!IsOpen) return;
            _reading = false;
            if (_reader != Thread.CurrentThread) _reader.Join();
            close(_fd);
            _fd = -1;
            lock (_received) _received.Clear();
        }

        /// <summary>
        /// There are no checks on buffer, offset or count here, unlike the library's Write, which
        /// throws ArgumentNullException or ArgumentOutOfRangeException for them.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new InvalidOperationException("The port is closed.");
            while (count > 0)
            {
                byte[] part = new byte[count];
                Array.Copy(buffer, offset, part, 0, count);
                int written = (int)write(_fd, part, (IntPtr)count);
                if (written < 0)
                {
                    // EAGAIN (11): the terminal's queue is full for now.
                    if (Marshal.GetLastWin32Error() != 11) throw new IOException("Can't write to " + PortName);
                    Thread.Sleep(1);
                    continue;
                }
                offset += written;
                count -= written;
            }
        }

        /// <summary>
        /// Returns 0 once the port is closed, since Close empties the queue, whereas the library's
        /// BytesToRead throws InvalidOperationException on a closed port.
        /// </summary>
        public int BytesToRead
        {
            get { lock (_received) return _received.Count; }
        }

        /// <summary>
        /// Returns 0 at once when nothing is queued and also works on a closed port, whereas the
        /// library's Read throws InvalidOperationException when closed and otherwise waits for at
        /// least one byte or ReadTimeout.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                int n = Math.Min(count, _received.Count);
                for (int i = 0; i < n; i++) buffer[offset + i] = _received.Dequeue();
                return n;
            }
        }

        private void Poll()
        {
            byte[] chunk = new byte[4096];
            while (_reading)
            {
                int n = (int)read(_fd, chunk, (IntPtr)chunk.Length);
                if (n <= 0)
                {
                    Thread.Sleep(5);
                    continue;
                }
                lock (_received)
                {
                    for (int i = 0; i < n; i++) _received.Enqueue(chunk[i]);
                }
                SerialDataReceivedEventHandler handler = DataReceived;
                if (handler != null) handler(this, new SerialDataReceivedEventArgs());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    }
}
