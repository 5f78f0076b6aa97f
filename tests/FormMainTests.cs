/*
 * End-to-end test of FormMain over the stubbed ports folder: the window must show the plugged
 * COM13, flash the chosen three-byte file on a button click, and reach the final state text.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CardBaseProg.Tests
{
    public class FormMainTests
    {
        private static void WaitFor(Func<bool> condition)
        {
            // The form's handlers update controls through BeginInvoke, which runs only when this
            // thread pumps messages, so each poll calls DoEvents first.
            PortsDir.WaitFor(() => { Application.DoEvents(); return condition(); });
        }

        [Fact]
        public void WindowShowsTheDeviceAndFlashesTheChosenFile()
        {
            using (PortsDir ports = new PortsDir())
            {
                FormMain form = new FormMain();
                try
                {
                    ports.Plug(13, "CardBase USB to UART");
                    form.Show();
                    WaitFor(() => form.labelDevice.Text.Contains("COM13"));

                    string image = Path.Combine(ports.Dir, "image.bin");
                    File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
                    form.textFile.Text = image;
                    form.buttonProgramm.PerformClick();
                    WaitFor(() => form.labelState.Text == "Программа запущена");

                    // Three bytes fill one 256-byte sector, padded with 0xFF.
                    byte[] expected = Enumerable.Repeat((byte)0xFF, 256).ToArray();
                    expected[0] = 1; expected[1] = 2; expected[2] = 3;
                    Assert.Equal(expected, File.ReadAllBytes(Path.Combine(ports.Dir, "COM13.bin")));
                }
                finally { form.Close(); } // закрытие окна останавливает поиск устройства
            }
        }
    }
}
