/*
 * Wraps a native flashing library and a WMI port lookup to find a USB serial device and write a
 * firmware image to it. A background polling thread looks up the device's COM port through
 * Win32_SerialPort and reports each change through ChangeDeviceConect, storing the port in
 * _curent_port. StartProgrammingDevice runs a second thread that opens that port and enters
 * programming mode. That thread then writes the buffer sector by sector, verifies it, starts the
 * program and closes the device, raising ChangeStateProgrammingProc for progress and MakeError for
 * each nonzero native result. The native wrappers share one convention: zero means success, and
 * any other value comes with a message read from a 1024-byte buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Management;

namespace CardBaseProg
{
    /// <summary>
    /// Receives the COM port number found by FindDevice, or -1 when no matching port is found; it
    /// is invoked on the polling thread, not the caller's.
    /// </summary>
    public delegate void delegateChangeDeviceConect(int nport);
    /// <summary>
    /// state is the stage held in _state_programming (0 open, 1 enter mode, 2 write, 3 verify, 4
    /// start), and percent is the write progress or 0 and 100 at stage boundaries.
    /// </summary>
    public delegate void delegateChangeStateProgrammingProc(int state, int percent);
    /// <summary>
    /// nerr is the nonzero code returned by a native call and error_text the message decoded from
    /// its buffer.
    /// </summary>
    public delegate void delegateError(int nerr, string error_text);
    /// <summary>
    /// All members are static, so there is one device search and one programming run per process;
    /// the two working flags below keep either thread from being started twice.
    /// </summary>
    class Device_CardBase
    {
        // Callback, вызываемый при изменении порта устройства
        public static delegateChangeDeviceConect ChangeDeviceConect = null;
        // USB порт на котором нашли устройство
        private static int _curent_port = 255;

        // Поток поиска устройства
        private static Thread _tSeachDevice = null;
        // Флаг, начатого поиска устройства
        private static bool _working_thread_device_conect = false;

        //=====================================================================
        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int CreateDevice(int nport, byte[] ermsg, int length);

        /// <summary>
        /// Native calls that take a byte buffer and a length write a message into it; the wrappers
        /// decode that buffer only when the call returns nonzero.
        /// </summary>
        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int CloseDevice(byte[] ermsg, int length);

        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int IsCreateDevice();

        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int EnterInProgrammMode(byte[] text_error, int length);

        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetSizeSector();

        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetQuantitySectors();

        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int WriteSector(int sector, byte[] data, byte[] text_error, int length);

        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int Verification(int length_file, byte[] text_error, int length);

        [DllImport("DLL-CardBase.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int StartProgramm(byte[] text_error, int length);

        //======================================
        [DllImport("Dll-communication.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void mpCreate_port(int nport);
        //=====================================================================

        private static String from_byte_array(byte[] data)
        {
            // Decodes a single-byte, zero-terminated message: bytes 0xC0 to 0xFF map onto U+0410
            // to U+044F (0xC0 becomes U+0410, 0xFF becomes U+044F), and lower bytes are cast to
            // char as they are. If the array holds no zero byte, all of it is read.
            String ret="";
            foreach(byte b in data)
            {
                if(b == 00) break;
                if(b >= 0xC0) ret+=(char)(0x0410+(b-0xC0)); else ret+=(char)b;
            }
            return ret;
        }

        public static int iCreateDevice(int nport, ref string error)
        {
            byte[] msg    = new byte[1024];
            int res;
            res = CreateDevice(nport, msg, 1024);

            // On failure the message comes from the buffer; on success the fixed text "Ok!" is
            // used, so error is assigned on both paths.
            if(res != 0)
                error = from_byte_array(msg);
            else 
                error="Ok!";
            return res;
        }

        //====================================================================
        public static int iCloseDevice(ref string error)
        {
            byte[] msg = new byte[1024];
            int res;
            res = CloseDevice(msg, 1024);
			if(res != 0)
                error=from_byte_array(msg);
            else 
                error="Ok!";
            return res;
        }
        //====================================================================
        public static bool iIsCreateDevice()
        { 
            // Any non-negative native result counts as a created device; only negative values mean
            // none.
            return (IsCreateDevice() < 0) ? false : true;
        }
        //====================================================================

		public static int iEnterInProgrammMode(ref string error)
        {
            byte[] msg = new byte[1024];
            int res;
            res = EnterInProgrammMode(msg, 1024);
            if (res != 0)
                error = from_byte_array(msg);
            else
                error = "Ok!";
            return res;
        }
        //=====================================================================
        public static int iGetSizeSector()
        {
            return GetSizeSector();
        }
        //=====================================================================
        public static int iGetQuantitySectors()
        {
            return GetQuantitySectors();
        }
        //=====================================================================
		public static int iWriteSector(int nsector, byte[] data, ref string error)
        {
            byte[] msg = new byte[1024];
            int res;
            // data is passed as given; the programming thread passes an array sizeOneSector + 32
            // bytes long together with the sector index.
            res = WriteSector(nsector, data, msg, 1024);
            if (res != 0)
                error = from_byte_array(msg);
            else
                error = "Ok!";
            return res;
        }
        //=====================================================================
        public static int iVerification(int length_file, ref string error)
        {
            byte[] msg = new byte[1024];
            int res;
            // length_file is the image length in bytes, not rounded up to whole sectors.
            res = Verification(length_file, msg, 1024);
            if (res != 0)
                error = from_byte_array(msg);
            else
                error = "Ok!";
            return res;
        }
        //=====================================================================
		public static int iStartProgramm(ref string error)
        {
            byte[] msg = new byte[1024];
            int res;
            res = StartProgramm(msg, 1024);
            if (res != 0)
                error = from_byte_array(msg);
            else
                error = "Ok!";
            return res;
        }
        //=====================================================================
        // функция, которая возвращает номер COM порта экземпляра устройства подключенного к ПК
        // если вернулось -1 значит устройства нет
        public static int FindDevice()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_SerialPort");
            ManagementObjectCollection colPorts = searcher.Get();

            int ret_port = -1;
            // Returns the port of the first serial port whose Description equals the expected
            // text, or -1 if none matches; ports that throw while being read, such as a missing
            // property or a non-numeric ID, are skipped by the empty catch.
            foreach (ManagementObject colPort in colPorts)
            {
                try
                {
                    if (colPort["Description"].ToString() == "CardBase USB to UART") 
                    {
                        // Example: a DeviceID of "com7" becomes "COM7", then "7", and is parsed to
                        // 7.
                        string s = colPort["DeviceID"].ToString().ToUpper().Replace("COM", ""); 
                        ret_port = Int32.Parse(s);
                        break;
                    }
                }
                catch { }
             }
            return ret_port;
        }
        //=====================================================================
        // функция потока, который в цикле ищет подключенное к ПК устройство
        // когда находит, то вызывается callback
        private static void ThreadSeachDevice()
        {
            // Sleep(0) below only yields the rest of the time slice, so the WMI query repeats back
            // to back for as long as the flag stays set.
            while (_working_thread_device_conect)
            {
                int nport=FindDevice();

                // если изменилось статус и назначен Callback функция
                if (_curent_port != nport && ChangeDeviceConect != null)
                {
                    // _curent_port starts at 255, so the first poll reports its result even when
                    // it is -1. The port is stored only when a callback is assigned; without one,
                    // _curent_port keeps its old value and the programming thread uses that value.
                    _curent_port = nport;
                    ChangeDeviceConect(nport);
                }
                Thread.Sleep(0);
            }
        }

        //=====================================================================
        // Старт потока поиска подключенного устройства
        public static void StartThreadFindConect()
        { 
            // если поток не запущен то запускаем
            if (!_working_thread_device_conect)
            { 
                // The flag is set before Start so the loop in ThreadSeachDevice does not read
                // false and exit at once.
                _tSeachDevice = new Thread(ThreadSeachDevice);
                _working_thread_device_conect = true;
                _tSeachDevice.Start();
            }
        }

        //=====================================================================
        // Финализация потока поиска подключенного устройства
        public static void StopThreadFindConect()
        {
            // если поток не запущен то выходим
            if (!_working_thread_device_conect) return;

            // Clearing the flag lets the polling loop end after its current query; the loop below
            // spins until the thread leaves the Running state.
            _working_thread_device_conect = false;
            while (_tSeachDevice.ThreadState == ThreadState.Running)
            {
                Thread.Sleep(0);
            }
        }
        //=====================================================================

        public static event delegateChangeStateProgrammingProc ChangeStateProgrammingProc = null;
        public static event delegateError MakeError = null;
      
        //=====================================================================

        private static void OnChangeStateProgrammingProc(int percent)
        {
            // Each notification pairs the current stage from _state_programming with the given
            // percent.
            if (ChangeStateProgrammingProc != null)
                ChangeStateProgrammingProc(_state_programming, percent);
        }

        //=====================================================================

        private static void OnSendErrorInfo(int nerr, ref string error_text)
        {
            if (MakeError != null)
                MakeError(nerr, error_text);
        }

        //=====================================================================
        // данная функция выполняется в потоке если вызвана StartProgrammingDevice
        // Происходит прошивание устройства
        private static void ThreadProgrammingDevice()
        {
            // Every failure path reports the error, tries iCloseDevice, reports a close failure
            // too, clears _working_programm_thread and returns. This keeps the flag cleared on
            // every exit that does not throw.
            String error_text = "";
            int res;

            // The device is opened on _curent_port, the port last stored by the search thread.
            _state_programming = 0;
            OnChangeStateProgrammingProc(0);
            
            // если не подключились к COM порту, то ошибка
            if ((res = iCreateDevice(_curent_port, ref error_text)) != 0)
            {
                OnSendErrorInfo(res, ref error_text);
                res = iCloseDevice(ref error_text);
                if (res != 0) OnSendErrorInfo(res, ref error_text);
                _working_programm_thread = false;
                return;
            }

            // узнаем сколько у нас секторов и размер сектора
            OnChangeStateProgrammingProc(0);
            // Example: a 1000-byte buffer with 256-byte sectors gives 3 whole sectors and a
            // 232-byte remainder.
            int sizeOneSector = iGetSizeSector();
            int quantity_sectors = _data_buffer.Length/sizeOneSector;
            int length_sector = _data_buffer.Length%sizeOneSector;

            Thread.Sleep(0);
            
            // декламация перехода в режим прошивания устройства
             _state_programming = 1;

            // уведомляем устройство, что хотим прошить
            if ((res = iEnterInProgrammMode(ref error_text)) != 0)
            { 
                OnSendErrorInfo(res, ref error_text);
                res = iCloseDevice(ref error_text);
                if ( res != 0 ) OnSendErrorInfo( res, ref error_text );
                _working_programm_thread = false;
                return; 
            }

            Thread.Sleep(0);

            // посылаем данные посекторно
            int byte_buffer = 0;

            // The sector size is read again after entering programming mode and sizes the
            // transfer, while the split into whole sectors above still uses the first value.
            sizeOneSector = iGetSizeSector();
            // The extra 32 bytes at the end of the array are never written here, so they stay zero
            // in every WriteSector call.
            byte[] sector = new byte[sizeOneSector + 32]; // на контроллере принимать 32 байта  синхронизации

            _state_programming = 2;
            OnChangeStateProgrammingProc(0);

            // прошиваем все целые сектора
            for (int i = 0; i < quantity_sectors; i++)
            {
                // заполняем массив для записи
                for (int j = 0; j < sizeOneSector; j++)
                    sector[j] = _data_buffer[byte_buffer++];

                // запись сектора
                if ((res = iWriteSector(i, sector, ref error_text)) != 0)
                {
                    OnSendErrorInfo(res, ref error_text);
                    res = iCloseDevice(ref error_text);
                    if (res != 0) OnSendErrorInfo(res, ref error_text);
                    _working_programm_thread = false;
                    return;
                }
                // Progress is reported after sector i is written but counts only i sectors, so in
                // the example sectors 0, 1 and 2 report 0, 25 and 51 percent.
                OnChangeStateProgrammingProc(((i * sizeOneSector) * 100)/_data_buffer.Length);
                Thread.Sleep(0);
            }
            // если есть остаток < размера сектора, то их записываем
            // Дополняем 255 байтами до длины сектора
            if (length_sector != 0)
            {
                // The partial sector takes the next index, quantity_sectors. In the example, bytes
                // 768 to 999 fill positions 0 to 231, and positions 232 to 255 are set to 255.
                for (int j = 0; j < length_sector; j++)
                    sector[j] = _data_buffer[byte_buffer++];

                for (int j = length_sector; j < sizeOneSector; j++)
                    sector[j] = 255;

                if ((res = iWriteSector(quantity_sectors, sector, ref error_text)) != 0)
                {
                    OnSendErrorInfo(res, ref error_text);
                    res = iCloseDevice(ref error_text);
                    if (res != 0) OnSendErrorInfo(res, ref error_text);
                    _working_programm_thread = false;
                    return;
                }
                Thread.Sleep(0);
			}
            // 100 is sent once writing ends, whether or not a partial sector was written.
            OnChangeStateProgrammingProc(100);

            // Если отправка прошла успешно, то происходит проверка прошитого устройства
            _state_programming = 3;
            // Verification gets the unpadded image length, 1000 in the example, not the 1024 bytes
            // written.
            if ((res = iVerification(_data_buffer.Length, ref error_text)) != 0)
            {
                OnSendErrorInfo(res, ref error_text);
                res = iCloseDevice(ref error_text);
                if (res != 0) OnSendErrorInfo(res, ref error_text);
                _working_programm_thread = false; 
                return;
            }
            // After verification passes, percent drops back to 0 while the state is still 3.
            OnChangeStateProgrammingProc(0);

            Thread.Sleep(0);
            
            // переходим в режим StartProgramm
            _state_programming = 4;
            if ((res = iStartProgramm(ref error_text)) != 0)
            {
                OnSendErrorInfo(res, ref error_text);
                res = iCloseDevice(ref error_text);
                if (res != 0) OnSendErrorInfo(res, ref error_text);
                _working_programm_thread = false;
                return; 
            }
            Thread.Sleep(0);
            OnChangeStateProgrammingProc(0);

            // On success the device is still closed; a close error is reported, and the flag is
            // cleared either way.
            if ((res = iCloseDevice(ref error_text)) != 0) OnSendErrorInfo(res, ref error_text);
            
            _working_programm_thread = false;
        }

        /// <summary>
        /// True from StartProgrammingDevice until ThreadProgrammingDevice returns, which blocks a
        /// second run.
        /// </summary>
        private static bool _working_programm_thread = false;
        /// <summary>
        /// Holds the caller's array itself, so changing it during a run changes what is written.
        /// </summary>
        private static byte[] _data_buffer = null;
        private static Thread _thread_programming = null;
			
		//=====================================================================
        // данная функция запускает поток в котором будет происходить процесс прошивания устройства
        public static bool StartProgrammingDevice(byte[] buffer)
        {
            // A null buffer or a run already in progress returns false without starting anything.
            // An empty buffer is accepted and then writes no sectors.
            if (buffer == null || _working_programm_thread) return false;
            
            _data_buffer = buffer;
            _state_programming = 0;

            _thread_programming = new Thread(ThreadProgrammingDevice);
            // As with the search thread, the flag is set before Start so a second call made right
            // away is refused.
            _working_programm_thread = true;
            _thread_programming.Start();
            
            return true;
        }

        //=====================================================================
        
        // состояние прошивания
		private static int _state_programming = 0;

	}
}
