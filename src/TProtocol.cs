/*
 * Base class for serial-port protocols. It builds a SerialPort from the saved port name with 8
 * data bits, no parity and no handshake. It also provides a one-shot timeout timer that sets
 * bPortTO when it fires. TWake sets the baud rate and stop bits, opens the port and overrides
 * TxRxFrame.
 */
namespace zConfig
{
	using System;
	using System.IO.Ports;
	using System.Threading;

	//protocol base class
	internal class TProtocol
	{
		public SerialPort _serialPort;			// communication port
		/// <summary>
		/// Set by the timer callback and the receive paths, and read by polling code; only the
		/// constructor and StartTimer clear bPortTO.
		/// </summary>
		public bool bPortTO, bPacketReady;

		private Timer tmrTO;
		private int _dueTime;

        /// <summary>
        /// The base version sends nothing: it hands DataOut back as DataIn and returns 0.
        /// </summary>
        public virtual int TxRxFrame( byte adr, byte cmd, ref byte[] DataOut, out byte[] DataIn, int To)
        {
            DataIn = DataOut;
            return 0;
        }
        public TProtocol()
        {
            if (_serialPort != null)
                _serialPort.Dispose();

            _serialPort = new SerialPort();
            _serialPort.PortName = Properties.Settings.Default.PortName;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.Handshake = Handshake.None;
            // The read timeout starts infinite; TWake.RxFrame sets a per-call value and restores
            // -1 afterwards.
            _serialPort.ReadTimeout = -1;
            _serialPort.WriteTimeout = 500;
            bPacketReady = false;
            bPortTO = false;
            tmrTO = new Timer(TimerProc);
        }

        public void StartTimer(int dueTime)
        {
            bPortTO = false;
            _dueTime = dueTime;
            // One-shot timer: with the period set to Infinite, the callback fires once after
            // dueTime milliseconds unless it is restarted or stopped first.
            tmrTO.Change(dueTime, Timeout.Infinite);
        }
        public void ResetTimer()
        {
            // Restarts the countdown with the last dueTime. Before any StartTimer that value is 0,
            // which makes the timer fire at once.
            tmrTO.Change(_dueTime, Timeout.Infinite);
        }
        public void StopTimer()
        {
            tmrTO.Change(Timeout.Infinite, Timeout.Infinite);
        }
        private void TimerProc(object state)
        {
            StopTimer();
            bPortTO = true;
        }

        public void PortOpen()
        {
            try
            {
                if (_serialPort.IsOpen)
                    _serialPort.Close();
                _serialPort.PortName = Properties.Settings.Default.PortName;
                _serialPort.Open();
            }
            catch (Exception e)
            {
                // Open failures are only logged. The port then stays closed, and TWake.TxRxFrame
                // returns -1.
                Console.WriteLine("{0} : {1} Exception caught.", __FUNCTION_._, e);
            }
        }

        public bool IsPortOpen()
        {
            return _serialPort.IsOpen;
        }

        public void Dispose()
        {
            if (_serialPort != null)
                _serialPort.Dispose();
        }

	}
}
