/*
 * Implements Wake serial framing on top of TProtocol. TxRxFrame copies the payload into the
 * transmit record, and TxFrame sends FEND, an optional address, the command, the count, the data
 * and a CRC-8, with byte stuffing. RxFrame then reads byte by byte through the rx_pool state
 * machine until a frame with a matching CRC and the same command arrives, or a read times out.
 * wake_rx carries parser state between bytes, so one TWake handles one exchange at a time.
 * comPort_DataReceived feeds the same parser from buffered bytes and drives the TProtocol timer.
 */
namespace zConfig
{
	using System;
	using System.IO.Ports;

	internal class TWake : TProtocol
	{
		/// <summary>
		/// Command of the last frame whose CRC matched, set by rx_pool.
		/// </summary>
		public byte Wake_Command;
        private Twake_data wake_rx = new Twake_data();
        private Twake_data wake_tx = new Twake_data();
        // FEND, then address, command, count, data and CRC, each stuffed to two bytes at most
        private byte[] tx_buf = new byte[1 + 2 * (3 + 150 + 1)];
        /// <summary>
        /// Write position in tx_buf, reset to 0 by TxFrame for each frame.
        /// </summary>
        private int tx_ptr;

        /// <summary>
        /// Returns the received byte count, or -1 when the port is closed or no reply with the same
        /// command arrives before a byte read times out after To milliseconds.
        /// </summary>
        public override int TxRxFrame(byte adr, byte cmd, ref byte[] DataOut, out byte[] DataIn, int To)
        {
            DataIn = wake_rx.buf;

            if (!_serialPort.IsOpen)
                return -1;

            // addess
            wake_tx.Adr = adr;
            // command to device
            wake_tx.Cmd = cmd;
            // number of bytes to send
            if (DataOut == null)
                wake_tx.ByteCount = 0;
            else
                wake_tx.ByteCount = Convert.ToByte(DataOut.Length);
            
            // The payload must fit the 150-byte wake_tx.buf. Longer arrays throw either when
            // converting the length to a byte or in this copy.
            for (int i = 0; i < wake_tx.ByteCount; i++)
                wake_tx.buf[i] = DataOut[i];

            TxFrame();

            // A late reply to an earlier request carries another command and is passed over.
            do
                if (RxFrame(To) == true)
                    return -1;
            while (Wake_Command != cmd);

            // Array.Resize gives DataIn a new array of ByteCount bytes, so wake_rx.buf keeps its
            // full size for the next frame.
            Array.Resize(ref DataIn, wake_rx.ByteCount);
            return wake_rx.ByteCount;
        }

        public TWake()
        {
            // With the base settings this makes 8N1 at 19200 baud. The port opens during
            // construction, and if that fails only a log line results.
            _serialPort.BaudRate = 19200;
            _serialPort.StopBits = StopBits.One;
            PortOpen();
        }

        /// <summary>
        /// Bitwise CRC-8, processed least significant bit first. For example, with b=0xC0 and
        /// crc=0xDE, bit 0 is equal on both sides and gives 0x6F. Bit 1 differs and gives
        /// ((0x6F^0x18)&gt;&gt;1)|0x80 = 0xBB.
        /// </summary>
        private byte Do_Crc8(byte b, byte crc)
        {
            for (int i = 0; i < 8; i++)
            {
                if (((b ^ crc) & 1) != 0)
                {
                    crc = (byte)(((crc ^ 0x18) >> 1) | 0x80);
                }
                else
                {
                    crc = (byte)((crc >> 1) & ~0x80);
                }
                b >>= 1;
            }
            return crc;
        }

        /// <summary>
        /// Drops any partly received frame, so bytes are ignored until the next FEND.
        /// </summary>
        private void reset_wake()
        {
            wake_rx.State = ReceiveState.WAIT_FEND;
        }

        /// <summary>
        /// Shared by WAIT_ADDR, for frames sent without an address, and by WAIT_CMD.
        /// </summary>
        private void rx_command(byte c)
        {
            // check command byte that high bid must 0
            if ((c & 0x80) == 0x80)
                wake_rx.State = ReceiveState.WAIT_FEND;
            else
            {
                wake_rx.Cmd = c;
                wake_rx.Crc = Do_Crc8(c, wake_rx.Crc);
                wake_rx.State = ReceiveState.WAIT_NBT;
            }
        }

        /// <summary>
        /// Feeds one raw byte to the receive state machine and returns true only on the byte that
        /// completes a frame with a matching CRC. FEND (0xC0) restarts reception from any state, so
        /// a frame cut off midway is dropped when the next one begins.
        /// </summary>
        private bool rx_pool(byte c)
        {
            // start frame
            if (c == 0xC0)
            {
                wake_rx.PreviousByte = c;
                // Uses the same 0xDE seed as TxFrame, and both sides fold FEND into the CRC.
                wake_rx.Crc = 0xde;
                wake_rx.State = ReceiveState.WAIT_ADDR;
                wake_rx.Crc = Do_Crc8(c, wake_rx.Crc);
                return false;
            }
            // while didn't find FEND packet ignore all
            if (wake_rx.State == ReceiveState.WAIT_FEND)
                return false;

            // else read packet
            byte prevByte = wake_rx.PreviousByte;
            // Raw bytes are tracked, so a DB obtained by unstuffing DB DD does not start a new
            // escape.
            wake_rx.PreviousByte = c;
            
            // Escape pairs map DB DD to DB and DB DC to C0; any other byte after DB is a framing
            // error that drops the frame.
            if (prevByte == 0xDB)
            {
                if (c == 0xDD)
                {
                    c = 0xDB;
                }
                else if (c == 0xDC)
                {
                    c = 0xC0;
                }
                else
                {
                    wake_rx.State = ReceiveState.WAIT_FEND;
                    return false;
                }
            }
            else if (c == 0xDB)
            {                       // ESC Simbol
                // A lone DB is held back until the next byte decides its value.
                return false;
            }

            switch (wake_rx.State)
            {
                case ReceiveState.WAIT_ADDR:

                    // check addres byte
                    if ((c & 0x80) == 0x80)
                    // if addr !=0 && addr ! != ADR_PC -> discard packet, search next packet
                    {
                        // The address arrives with bit 7 set, so 0x85 becomes 5. It is accepted
                        // only when it is 0 or equals the address just sent.
                        c &= 0x7f;
                        if ((c == 0) || (c == wake_tx.Adr))
                        {
                            wake_rx.Adr = c;
                            wake_rx.Crc = Do_Crc8(c, wake_rx.Crc);
                            wake_rx.State = ReceiveState.WAIT_CMD;
                        }
                        else
                        {
                            wake_rx.State = ReceiveState.WAIT_FEND;
                        }
                    }
                    else
                    {
                        // Without the high bit the byte is the command, meaning the frame carried
                        // no address, which is recorded as 0.
                        wake_rx.Adr = 0;
                        rx_command(c);
                    }
                    break;

                case ReceiveState.WAIT_CMD:
                    rx_command(c);
                    break;

                case ReceiveState.WAIT_NBT:
                    // Counts above 150 cannot fit wake_rx.buf, so the frame is abandoned.
                    if (c > 150)
                        wake_rx.State = ReceiveState.WAIT_FEND;
                    else
                    {
                        wake_rx.ByteCount = c;
                        wake_rx.Crc = Do_Crc8(c, wake_rx.Crc);
                        wake_rx.Ptr = 0;
                        wake_rx.State = ReceiveState.WAIT_DATA;
                    }
                    break;

                case ReceiveState.WAIT_DATA:
                    // After ByteCount data bytes the next byte is the CRC. With ByteCount 0, the
                    // byte right after the count is the CRC.
                    if (wake_rx.Ptr < wake_rx.ByteCount)
                    {
                        wake_rx.buf[wake_rx.Ptr++] = c;
                        wake_rx.Crc = Do_Crc8(c, wake_rx.Crc);
                    }
                    else
                    {
                        // Compares against the running value over FEND, the address if present,
                        // the command, the count and the data; the state returns to WAIT_FEND on
                        // both outcomes.
                        if (c != wake_rx.Crc)
                            wake_rx.State = ReceiveState.WAIT_FEND;
                        else
                        {
                            wake_rx.State = ReceiveState.WAIT_FEND;
                            Wake_Command = wake_rx.Cmd;
                            return true;
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Returns true on a timeout or a -1 read, and false once rx_pool reports a complete frame.
        /// To bounds each byte read, not the whole frame.
        /// </summary>
        private bool RxFrame(int To)
        { 
            _serialPort.ReadTimeout = To;
            bPacketReady = false;
            try
            {
                int n;
                do
                {
                    n = _serialPort.ReadByte();
                    if (n == -1)
                    {
                        reset_wake();
                        return true;
                    }
                }
                while (!rx_pool((byte)n));

                // Restores the infinite timeout the base class set.
                _serialPort.ReadTimeout = -1;        
                return false;
            }
            catch (TimeoutException)
            {
                reset_wake();
                _serialPort.ReadTimeout = -1;
                Console.WriteLine("<======== SerialPORT TIME_OUT ==========>");
                return true;
            }
        }

        /// <summary>
        /// Alternative to RxFrame driven by incoming data: each batch restarts the timer, and a
        /// completed frame sets bPacketReady and stops the timer.
        /// </summary>
        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int idx = 0, size;

            ResetTimer();

            // Takes only the bytes buffered at this moment; later bytes arrive with another event.
            size = _serialPort.BytesToRead;
            byte[] byte_buf = new byte[size];
            _serialPort.Read(byte_buf, 0, size);
            while (size-- != 0)
            {
                if (rx_pool(byte_buf[idx++]))
                {
                    bPacketReady = true;
                    StopTimer();
                }

            }
        }

        /// <summary>
        /// Appends to wake_tx.buf and never lets Ptr exceed 149. At Ptr 149 the byte is stored and
        /// Ptr drops back from 150 to 149, so further bytes overwrite the last slot.
        /// </summary>
        private void PutBuf(byte c)
        {
            // store chart
            wake_tx.buf[wake_tx.Ptr++] = c;
            // check size
            if (wake_tx.Ptr >= 150)
                wake_tx.Ptr--;
        }

        /// <summary>
        /// Folds c ^ mask into the CRC, then stuffs and stores c. The address is passed with bit 7
        /// set and mask 0x80, so the CRC covers the plain address, matching the receiver, which
        /// strips bit 7 before its CRC.
        /// </summary>
        private void put_Frame(byte c, byte mask)
        {
            wake_tx.Crc = Do_Crc8((byte)(c ^ mask), wake_tx.Crc);


            // C0 and DB are the only escaped bytes; data byte 0xC0, for example, goes out as DB
            // DC.
            if (c == 0xC0)
            {   // C0 -> DBDC
                tx_buf[tx_ptr++] = 0xdb;
                c = 0xdc;
            }
            else
            {
                if (c == 0xDB)
                {
                    // DB -> DBDD
                    tx_buf[tx_ptr++] = 0xdb;
                    c = 0xDD;
                }
            }
            tx_buf[tx_ptr++] = c;
        }

        /// <summary>
        /// Rebuilds tx_buf from wake_tx and writes it in one call. Address 0 is left out of the
        /// frame, and the receiver's WAIT_ADDR branch reads that as address 0.
        /// </summary>
        private void TxFrame()
        {
            byte tx = 0xC0;

            // init the buffer
           wake_tx.Crc = 0xde;

            // save START_FRAME in crc
            wake_tx.Crc = Do_Crc8(tx, wake_tx.Crc);

            // start of frame
            tx_ptr = 0;
            tx_buf[tx_ptr++] = 0xc0;

            // address
            if (wake_tx.Adr != 0)
                put_Frame((byte)(wake_tx.Adr | 0x80), 0x80);

            // command
            put_Frame((byte)(wake_tx.Cmd & 0x7f), 0);

            // nbytes
            byte nbt = wake_tx.ByteCount;
            // The count enters the CRC like any other byte; two data bytes, for example, give nbt
            // 2.
            put_Frame(nbt, 0);

            // send rest of data
            for (nbt = 0; nbt < wake_tx.ByteCount; nbt++)
                put_Frame(wake_tx.buf[nbt], 0);

            // send CRC
            tx = wake_tx.Crc;
            // The CRC is stuffed too when it equals C0 or DB.
            put_Frame(tx, 0);

            // Writes only the filled part of tx_buf.
            _serialPort.Write(tx_buf, 0, tx_ptr);
        }

	}
}
