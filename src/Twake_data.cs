namespace zConfig
{
	class Twake_data
	{
		public ReceiveState State;
		public byte Ptr;			// data buffer pointer
		public byte Adr;			// device address
		public byte Cmd;
		public byte[] buf;			// Bytes to send or received
		public byte ByteCount;			// number of bytes
		public byte Crc;
		public byte PreviousByte;

		public Twake_data()
		{
			// 150 matches the largest count the receiver accepts.
			buf = new byte[150];					// Send & Receiv Buffer
		}
	}
}
