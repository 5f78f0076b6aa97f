/*
 * xUnit tests of Device_CardBase run against the stubbed ports folder. PortsDir makes a fresh
 * temporary folder per test and points COM_PORTS_DIR at it, so writing a COM<n> file plugs a port
 * and deleting it unplugs one. DeviceTests records state and error events in _events and reported
 * ports in _found. xUnit builds a new instance for every test and disposes it afterwards, and
 * because Device_CardBase keeps static state, each Dispose waits for a running flash, stops the
 * search and clears the port callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CardBaseProg.Tests
{
    // Папка COM портов для одного теста: COM_PORTS_DIR указывает на нее
    public class PortsDir : IDisposable
    {
        /// <summary>
        /// Format N gives 32 hex digits without hyphens, so each instance gets its own folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ports-" + Guid.NewGuid().ToString("N"));

        public PortsDir()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("COM_PORTS_DIR", Dir);
        }

        public void Plug(int nport, string description)
        {
            // The stub trims the trailing newline, so the description reads back exactly.
            File.WriteAllText(Path.Combine(Dir, "COM" + nport), description + "\n");
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 1000 times at 10 ms, about ten seconds, then asserts once more, so a
            // timeout fails the test instead of hanging it.
            for (int i = 0; i < 1000 && !condition(); i++) Thread.Sleep(10);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // поток прошивания снимает свой флаг уже после последнего события
            Thread programming = (Thread)typeof(Device_CardBase)
                .GetField("_thread_programming", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The private field is read by name, so renaming it in Device_CardBase breaks this;
            // the thread is joined before the folder holding its COM<n>.bin output is deleted.
            if (programming != null) programming.Join();
            Device_CardBase.StopThreadFindConect();
            Device_CardBase.ChangeDeviceConect = null;
            Directory.Delete(Dir, true);
        }
    }

    public class DeviceTests : IDisposable
    {
        private readonly PortsDir _ports = new PortsDir();
        private readonly List<int> _found = new List<int>();
        private readonly List<string> _events = new List<string>();
        /// <summary>
        /// Set on event threads and polled by the test thread.
        /// </summary>
        private volatile bool _done;

        public DeviceTests()
        {
            Device_CardBase.ChangeStateProgrammingProc += OnState;
            Device_CardBase.MakeError += OnError;
        }

        public void Dispose()
        {
            Device_CardBase.ChangeStateProgrammingProc -= OnState;
            Device_CardBase.MakeError -= OnError;
            _ports.Dispose();
        }

        private void OnState(int state, int percent)
        {
            lock (_events) _events.Add("state " + state + " " + percent);
            if (state == 4) _done = true;
        }

        private void OnError(int nerr, string error_text)
        {
            lock (_events) _events.Add("error " + error_text);
            _done = true;
        }

        private int LastFound()
        {
            // int.MinValue means nothing has been reported yet, distinct from -1 for no device.
            lock (_found) return _found.Count == 0 ? int.MinValue : _found[_found.Count - 1];
        }

        private void StartSearch()
        {
            Device_CardBase.ChangeDeviceConect = nport => { lock (_found) _found.Add(nport); };
            Device_CardBase.StartThreadFindConect();
        }

        [Fact]
        public void FindsThePluggedInDeviceAndItsRemoval()
        {
            _ports.Plug(3, "Communications Port");
            // A port with a non-matching description is skipped, so with only COM3 plugged the
            // search gives -1.
            Assert.Equal(-1, Device_CardBase.FindDevice());

            _ports.Plug(11, "CardBase USB to UART");
            StartSearch();
            PortsDir.WaitFor(() => LastFound() == 11);

            File.Delete(Path.Combine(_ports.Dir, "COM11"));
            PortsDir.WaitFor(() => LastFound() == -1);
        }

        [Fact]
        public void FlashesAnImagePaddedToWholeSectors()
        {
            _ports.Plug(12, "CardBase USB to UART");
            StartSearch();
            PortsDir.WaitFor(() => LastFound() == 12);

            byte[] image = new byte[640];
            new Random(1).NextBytes(image);
            Assert.True(Device_CardBase.StartProgrammingDevice(image));
            PortsDir.WaitFor(() => _done);

            // 640 bytes is two and a half 256-byte sectors, so the device file holds three
            // sectors, 768 bytes, with the last 128 filled with 0xFF.
            byte[] expected = new byte[768];
            for (int i = 0; i < expected.Length; i++) expected[i] = i < image.Length ? image[i] : (byte)0xFF;
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(_ports.Dir, "COM12.bin")));
            lock (_events)
            {
                Assert.DoesNotContain(_events, e => e.StartsWith("error"));
                Assert.Contains("state 2 100", _events);
                Assert.Equal("state 4 0", _events[_events.Count - 1]);
            }
        }

        [Fact]
        public void FlashingWithNoDeviceReportsTheDllErrorTextAndRefusesASecondFlash()
        {
            bool? second = null;
            delegateChangeStateProgrammingProc again = (state, percent) =>
            {
                // Runs on the first state event, while the flash is still in progress, so this
                // second start must be refused.
                if (second == null) second = Device_CardBase.StartProgrammingDevice(new byte[1]);
            };
            Device_CardBase.ChangeStateProgrammingProc += again;
            Assert.True(Device_CardBase.StartProgrammingDevice(new byte[10]));
            PortsDir.WaitFor(() => _done);
            Device_CardBase.ChangeStateProgrammingProc -= again;

            // A null second also fails here, which proves the callback ran.
            Assert.False(second);
            lock (_events) Assert.Contains(_events, e => e.StartsWith("error Устройство не найдено на COM"));
        }

        [Fact]
        public void NullBufferIsRefused()
        {
            Assert.False(Device_CardBase.StartProgrammingDevice(null));
        }
    }
}
