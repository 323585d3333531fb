/*
 * Runs the serial link to one device as a state machine clocked by a Windows Forms timer. Every
 * state change goes through the eCom setter, which stops the timer, picks its interval, writes
 * status text to the form and restarts it. Each tick first watches the port for opening or
 * closing, then performs one request for the current state through Protocol and passes the parsed
 * reply to the form. NetMode and ComChange are the entry points from the UI, and TimerStop returns
 * only after a tick has run.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows;

namespace zConfig
{
    /// <summary>
    /// Drives the serial exchange from a Windows Forms timer, stepping through eComSta states and
    /// updating the form.
    /// </summary>
    class NetWake
    {
        public TProtocol Protocol;

        System.Windows.Forms.Timer dispatcherTimer;
        eComSta _eCom;
        FrmControl frm;
          int mode;
        /// <summary>
        /// Set by TimerStop and cleared by the next tick, which then stops the timer instead of
        /// exchanging.
        /// </summary>
        bool timerOnTik;
        private delegate void EmptyDelegate();
        public ushort[] adc = new ushort[3];
        /// <summary>
        /// Volts per ADC count: VOP / 1024 * 2, about 0.00898 with VOP = 4.6.
        /// </summary>
        float AdcToV;
        private float VOP=4.6f;
        private float VOP_SHLF=8.5f;
        /// <summary>
        /// Port state seen on the previous tick; comparing it with IsPortOpen detects when the port
        /// opens or drops.
        /// </summary>
        bool BoolIsPortOpen;


        /// <summary>
        /// Indexed by the NetMode argument, so valid indexes are 0 to 13; index 9 gives mode 1 and
        /// index 11 gives mode 2.
        /// </summary>
        private int[] cnstNetMode = new int[] {
            0, 0, 0, 0, 0, 0, 0, 0, 0,
            1,0,2,0,0 };

        public NetWake(FrmControl f) {
            frm = f;
            AdcToV = VOP / 1024.0f * 2;
            adc[0] = adc[1] = adc[2] = 0;
            Protocol = new TWake();
            dispatcherTimer = new System.Windows.Forms.Timer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // Goes through the eCom setter, which sets the interval to 1000 ms and starts the
            // timer, so ticks begin without a call to TimerStart.
            eCom = eComSta.TryOpen;
            mode = 0;
        }

        public void TimerStart() {
            dispatcherTimer.Start();

        }
        public void TimerStop() {
            if (dispatcherTimer.Enabled == false)
                return;
            // Spins the message loop until the next tick stops the timer, so the caller resumes only
            // after a tick has run.
            timerOnTik = true;
            while (timerOnTik) {
                DoEvents();
            }
        }
        private void dispatcherTimer_Tick(object sender, EventArgs e) {
            if (timerOnTik) {
                timerOnTik = false;
               
                dispatcherTimer.Stop();
                // No exchange on this tick: a state change would start the timer again.
                return;
            }
            byte[] data = null, dataRx;
            int result = -1;

            // A change from open to closed sends the machine back to TryOpen, and a change from
            // closed to open sends it to GetVer; both assignments restart the timer through the
            // setter.
            if (BoolIsPortOpen && (Protocol.IsPortOpen() == false)) {
                BoolIsPortOpen = false;
                eCom = eComSta.TryOpen;
               }
            else if (!BoolIsPortOpen && (Protocol.IsPortOpen() == true)) {
                BoolIsPortOpen = true;
                eCom = eComSta.GetVer;
            }

            try {
                switch (eCom)
                {
                    // Only reopens the port; the state moves on when a later tick sees the port
                    // open and takes the closed-to-open branch above.
                    case eComSta.TryOpen:
                        if (Protocol.IsPortOpen()) {
                            Protocol._serialPort.Close();
                            }
                        Protocol.PortOpen();
                        break;
                    case eComSta.GetVer:
                        // Sends the current UTC time as whole seconds since 1970 in four bytes, in
                        // the machine's byte order, with command 6 and a 200 ms timeout.
                        data = BitConverter.GetBytes((UInt32)(DateTime.UtcNow - new DateTime(1970, 01, 01)).TotalSeconds);

                        result = Protocol.TxRxFrame(frm.adr, 6, ref data, out dataRx, 200);
                        // A result of 4 or more prints the reply's first three bytes as a version,
                        // third byte first: bytes 5, 2, 1 show as 1.2.5. Otherwise the state stays
                        // GetVer and the next tick retries.
                        if (result >= 4) {
                            frm.VerFW.Text = $"{dataRx[2]}.{dataRx[1]}.{dataRx[0]}";
                            eCom = eComSta.Pool;
                        }
                        break;
                    case eComSta.Pool:
                        data = null;
                        // Command 2 with no payload and a 500 ms timeout; a negative result falls
                        // back to GetVer, and zero does nothing this tick.
                        result = Protocol.TxRxFrame(frm.adr, 2, ref data, out dataRx, 500);
                        if (result < 0) {
                            eCom = eComSta.GetVer;
                        } else if (result > 0) {
                            var eventCode = dataRx[0];
                            // The reply is read as the event code at byte 0, a UInt32 timestamp at
                            // bytes 4 to 7 and a UInt64 key at bytes 8 to 15, so a reply shorter
                            // than 16 bytes throws and is caught below.
                            var timestamp = BitConverter.ToUInt32(dataRx,4);
                            var key = BitConverter.ToUInt64(dataRx,8);
                            frm.putLOG(eventCode, timestamp, key);
                            // Splits the code as getEvnt does, without its +1: code 37 gives 33,
                            // so loop 0x02 and event 0x01.
                            Console.WriteLine("Shlf = 0x{0:X2},  Evnt = 0x{1:X2}",
                                (eventCode - 4) >> 4, (eventCode- 4) & 0x0f);
                            // After the record is handed to the form, command 3 is sent with no
                            // payload and its result is not checked.
                            result = Protocol.TxRxFrame(frm.adr, 3,
                                ref data, out dataRx, 200);
                        }
                        break;
                    case eComSta.Keys:
                        data = null;
                        result = Protocol.TxRxFrame(frm.adr, 15, ref data, out dataRx, 200);
                        // Only a result of exactly 8 is taken as a key; its eight bytes form the
                        // 64-bit id.
                        if (result == 8) {
                            W1Key w1 = new W1Key();
                            w1.id = BitConverter.ToUInt64(dataRx, 0);
                            w1.name = "1234567";
                            w1.blk = false;
                            frm.funKey(w1);
                        }
                        break;
                    case eComSta.ADC:
                        data = null;
                        result = Protocol.TxRxFrame(frm.adr, 17, ref data, out dataRx, 200);
                        if (result == 6)
                        {
                            float f_adc;
                            for(int i=0;i<3;i++)
                            {
                                // Example: raw 512 gives 512 * 0.00898 = 4.6 V, and 4.6 / ((8.5 -
                                // 4.6) / 1800) is about 2123, which is stored in adc.
                                f_adc = BitConverter.ToUInt16(dataRx, i * 2) * AdcToV;
                                // A reading at or above VOP_SHLF, or a resistance past the
                                // UInt16 range, gives the largest value (an open loop).
                                adc[i] = (UInt16)(f_adc < VOP_SHLF ? Math.Min(f_adc / ((VOP_SHLF - f_adc) / 1800), UInt16.MaxValue) : UInt16.MaxValue);

                            }
                            frm.funGetAdc(adc);
                        }
                        break;
                    case eComSta.Close:
                        break;
                    default:
                        break;
                }// swich
            } catch (Exception ex) {
                // Any failure in the exchange, a short reply included, is only logged; the state
                // is left as it was and the next tick tries again.
                Console.WriteLine("Error Wake => {0} : {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Processes pending window messages so the UI updates inside a loop or setter.
        /// </summary>
        public static void DoEvents() {
            System.Windows.Forms.Application.DoEvents();
        }

        public eComSta eCom {
            get {
                return _eCom;
            }
            set {
                // Stopping first and restarting at the end means a new state's first tick comes a
                // full interval after the change; the interval is 200 ms unless a case below
                // changes it.
                dispatcherTimer.Stop();
                dispatcherTimer.Interval = 200;
                _eCom = value;
                bool bypassTimerStart = false;
                switch (value) {
                    case eComSta.Close:
                        Protocol._serialPort.Close();
                        frm.Status.Text = "Порт закрыт...";
                        frm.ComPort.Text = "---";
                        frm.VerFW.Text = "---";
                        // Returns before the restart, so the timer stays stopped in Close.
                        return;
                    case eComSta.TryOpen:
                        Protocol._serialPort.Close();
                        dispatcherTimer.Interval = 1000;
                        frm.Status.Text = "Открытие порта...";
                        frm.ComPort.Text ="---";
                        frm.VerFW.Text = "---";

                        break;
                    case eComSta.GetVer:
                        dispatcherTimer.Interval = 1000;
                        frm.ComPort.Text = Protocol._serialPort.PortName;
                        frm.Status.Text = $"Адрес не отвечает.";
                        frm.VerFW.Text = "---";
                        break;
                    case eComSta.UpdateFlash:
                        frm.Status.Text = $"Обновление программы.";
                        // The timer is left stopped while the flash update runs.
                        bypassTimerStart = true;
                        break;
                    case eComSta.Pool:
                        frm.Status.Text = $"Обмен данными.";
                        break;
                    case eComSta.Keys:
                        frm.Status.Text = $"Ожидание ключа.";
                        break;
                    case eComSta.Monitoring:
                        frm.Status.Text = $"Мониторинг.";
                        break;
                    case eComSta.GetLog:
                        frm.Status.Text = $"Журнал событий.";
                        break;
                    case eComSta.ADC:
                        frm.Status.Text = $"Проверка датчиков.";
                        break;

                    default:
                        break;
                }
                // Pumps pending messages so the new status text is painted before the timer
                // restarts.
                DoEvents();
                if (!bypassTimerStart)
                    dispatcherTimer.Start();
            }
        }

        public void ComChange(object sender, EventArgs e) {
            try {
                // Only menu item clicks act: the item's text becomes the port name, is saved to
                // the settings and shown, and TryOpen then reopens the port.
                if (sender is System.Windows.Forms.ToolStripMenuItem) {
                    var s = sender as System.Windows.Forms.ToolStripMenuItem;
                    Properties.Settings.Default.PortName = frm.ComPort.Text = s.Text;

                    eCom = eComSta.TryOpen;
                }
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Выбор COM порта.");
                Console.WriteLine("{0} : {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// An i outside 0 to 13 throws IndexOutOfRangeException from cnstNetMode before any state
        /// change.
        /// </summary>
        public void NetMode(int i) {
            mode = cnstNetMode[i];
            switch (i) {
                case 8:
                    eCom = eComSta.Keys;
                    break;
                case 10:
                    eCom = eComSta.GetLog;
                    break;
                case 11:
                    eCom = eComSta.ADC;
                    break;
                case 12:
                    eCom = eComSta.UpdateFlash;
                    break;
                // Any other index returns to polling, except while the port is still being opened.
                default:
                    if (eCom != eComSta.TryOpen) {
                        eCom = eComSta.Pool;
                    }
                    break;
            }
        }
    }
}
