using System;
using System.Windows.Forms;

namespace zConfig
{
    /// <summary>
    /// Состояния обмена NetWake.
    /// </summary>
    enum eComSta
    {
        TryOpen,
        GetVer,
        Pool,
        Keys,
        ADC,
        Close,
        UpdateFlash,
        Monitoring,
        GetLog
    }

    /// <summary>
    /// Обратные вызовы и элементы формы, через которые NetWake показывает ход обмена.
    /// </summary>
    class FrmControl
    {
        public delegate void delegateGetKey(W1Key key);
        public delegate void delegatePutLog(byte eventCode, uint time, ulong key);
        public delegate void delegateGetAdc(UInt16[] adc);

        public delegateGetKey funKey;
        public delegatePutLog putLOG;
        public delegateGetAdc funGetAdc;

        public byte adr = 1;   // адрес контроллера, с которым идёт обмен

        public ToolStripStatusLabel ComPort;
        public ToolStripStatusLabel Status;
        public ToolStripStatusLabel VerFW;
        public Label lblAdc;
    }
}
