/*
 * Main programmer window: it shows the COM port where the device was found, lets the user pick a
 * firmware file, and starts flashing with a progress bar and state text. OnLoad hooks the form to
 * the static Device_CardBase callbacks and starts the background port search. OnFormClosing stops
 * the search and unhooks in reverse order. The callbacks come from worker threads, so each handler
 * only queues its label or bar update onto the UI thread with BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CardBaseProg
{
    class FormMain : Form
    {
        /// <summary>
        /// FormMainTests reads labelDevice and labelState, sets textFile and clicks buttonProgramm
        /// directly.
        /// </summary>
        internal Label labelDevice = new Label();
        internal TextBox textFile = new TextBox();
        internal Button buttonBrowse = new Button();
        internal Button buttonProgramm = new Button();
        internal ProgressBar progressBar = new ProgressBar();
        internal Label labelState = new Label();

        // тексты состояний прошивания
        private static readonly string[] _state_text = {
            "Подключение к устройству", "Переход в режим прошивания", "Запись прошивки",
            "Прошивка проверена", "Программа запущена" };

        /// <summary>
        /// Lays out the six controls at fixed pixel positions in a 420 by 125 client area: the
        /// device label, the file row, the flash button beside the progress bar, and the state
        /// label.
        /// </summary>
        public FormMain()
        {
            Text = "CardBaseProg";
            ClientSize = new Size(420, 125);
            labelDevice.SetBounds(10, 10, 400, 20);
            textFile.SetBounds(10, 35, 305, 20);
            buttonBrowse.SetBounds(320, 33, 90, 24);
            buttonBrowse.Text = "Обзор…";
            buttonProgramm.SetBounds(10, 65, 100, 24);
            buttonProgramm.Text = "Прошить";
            progressBar.SetBounds(120, 65, 290, 24);
            labelState.SetBounds(10, 97, 400, 20);
            Controls.AddRange(new Control[] { labelDevice, textFile, buttonBrowse, buttonProgramm, progressBar, labelState });

            buttonBrowse.Click += buttonBrowse_Click;
            buttonProgramm.Click += buttonProgramm_Click;
        }

        //=====================================================================
        // при загрузке окна запускаем поиск устройства
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Device_CardBase.ChangeStateProgrammingProc += ChangeStateProgrammingProc;
            Device_CardBase.MakeError += MakeError;
            // ChangeDeviceConect is a single delegate, not an event, so this assignment replaces
            // any handler set before, and closing clears it with null rather than -=.
            Device_CardBase.ChangeDeviceConect = ChangeDeviceConect;
            // The search starts only after all three handlers are in place, so its first report
            // already reaches the window.
            Device_CardBase.StartThreadFindConect();
        }

        //=====================================================================
        // при закрытии окна останавливаем поиск, иначе поток не даст завершиться процессу
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Device_CardBase.StopThreadFindConect();
            Device_CardBase.ChangeDeviceConect = null;
            Device_CardBase.ChangeStateProgrammingProc -= ChangeStateProgrammingProc;
            Device_CardBase.MakeError -= MakeError;
            base.OnFormClosing(e);
        }

        //=====================================================================
        // Callback'и приходят из потоков поиска и прошивания: передаем их окну
        private void ChangeDeviceConect(int nport)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                // A negative port number means no device; port 11, for example, shows as COM11.
                labelDevice.Text = (nport < 0) ? "Устройство не найдено" : "Устройство на COM" + nport;
            });
        }

        private void ChangeStateProgrammingProc(int state, int percent)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                // Only states 0 to 2 carry progress, so later states leave the bar where state 2
                // left it; _state_text holds the texts for states 0 to 4.
                if (state <= 2) progressBar.Value = percent;
                labelState.Text = _state_text[state];
            });
        }

        private void MakeError(int nerr, string error_text)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                labelState.Text = "Ошибка " + nerr + ": " + error_text;
            });
        }

        //=====================================================================
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // Cancel leaves the previous path in place.
                if (dialog.ShowDialog(this) == DialogResult.OK) textFile.Text = dialog.FileName;
            }
        }

        //=====================================================================
        // читаем файл прошивки и запускаем прошивание
        private void buttonProgramm_Click(object sender, EventArgs e)
        {
            // A missing file or an empty path gives a null buffer, which StartProgrammingDevice
            // refuses, as it also refuses a start while a flash is running; both cases show the
            // same message.
            byte[] data = File.Exists(textFile.Text) ? File.ReadAllBytes(textFile.Text) : null;
            if (!Device_CardBase.StartProgrammingDevice(data))
                labelState.Text = "Файл не выбран или прошивка уже идет";
        }
    }
}
