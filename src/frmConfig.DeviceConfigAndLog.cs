/*
 * Handles the form's device-configuration and event-log actions over the serial protocol in
 * Net.Protocol, and formats the live monitor grid. Each device action opens the port and parses
 * the device address from GSetup. If the port is not open it shows a message and stops; otherwise
 * it exchanges numbered command frames through TxRxFrame and then restores the status bar text.
 * Configuration travels as a serialized TGSetup between GSetup and the controls, while the stored
 * log is read or erased in repeated frames behind a progress window. putlog and the monitor-clear
 * button share the pozmon counter that numbers monitor rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;

namespace zConfig
{
    public partial class frmConfig : Form
    {
           /// <summary>
           /// Formats two columns of the monitor grid: column 1 holds Unix seconds shown as local
           /// date and time, and column 3 holds an event code that is replaced by its text and used
           /// to colour the whole row. A value that fails to parse is left unchanged, and any
           /// exception is caught so the cell keeps its raw value.
           /// </summary>
           private void dataGridViewLMon_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            try
            {
                if ((e.ColumnIndex == 1) && (e.Value != null))
                {
                    uint timestamp = 0;
                
                    if (uint.TryParse(e.Value.ToString(), out timestamp))
                    {
                        // Seconds are added to the 1970 epoch, which ToLocalTime treats as UTC;
                        // for example 86400 gives 02/01/70 00:00:00 UTC before conversion to the
                        // local zone.
                        e.Value = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(timestamp).ToLocalTime().ToString("dd/MM/yy   HH:mm:ss");
                        e.FormattingApplied = true;
                    }
                }
                else
                    if ((e.ColumnIndex == 3) && (e.Value != null))
                {
                    byte ev;
                    if (byte.TryParse(e.Value.ToString(), out ev))
                    {
                        DataGridView dgv = (sender as DataGridView);
                        z5eventTab tabev = eventData.getEvnt(ev);
                        LogMon lm = dgv.Rows[e.RowIndex].DataBoundItem as LogMon;

                        Color cln = tabev.col;
                        // For entries with notes 0, the user name found for the key is appended; a
                        // key with no matching user instead shows a foreign-key message and turns
                        // the row light coral.
                        if ((lm != null) && (lm.notes == 0))
                        {
                            string str = getUserNameFromKey(lm.key);
                            if (str == "")
                            {
                                e.Value = "Приложен чужой ключ.";
                                cln = Color.LightCoral;
                            }
                            else
                            {
                                e.Value = tabev.str + str;
                            }
                        }
                        else
                        {
                            // Notes 1, 3 and 67 also append the key's user name, while any other
                            // entry shows the event text alone.
                            if ((lm != null) && ((lm.notes == 1) || (lm.notes == 3) || (lm.notes == 67)))
                            {
                                e.Value = tabev.str + getUserNameFromKey(lm.key);
                            }
                            else
                                e.Value = tabev.str;
                        }
                        // The colour goes on the row's default style, so the whole row follows the
                        // event in column 3.
                        dgv.Rows[e.RowIndex].DefaultCellStyle.BackColor = cln;
                        e.FormattingApplied = true;
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Copies the controls into GSetup, serializes it into a buffer of TGSetup's size and sends
        /// it with command 19. A return of 0 counts as success here, whereas the read expects a
        /// positive reply length.
        /// </summary>
        void toolStripBtnWriteFlash_Click(object sender, EventArgs e)
        {
            string inistr = ts_status.Text;
            int msdly = 800;

            Net.Protocol.PortOpen();
            // byte.Parse throws if DeviceAdr is not a whole number from 0 to 255, and this happens
            // before the port check runs.
            byte adr = byte.Parse(GSetup.DeviceAdr);

            byte[] inbuf;
            byte[] outbuf = null;

            // PortOpen is attempted first and only then checked, so a port that cannot be opened
            // ends the action with a message before any frame is sent.
            if (!Net.Protocol.IsPortOpen())
            {
                MessageBox.Show("Порт недоступен.\nВыберите другой порт");
                return;
            }
            ts_status.Text = "Сохраняю конфигурацию.";
            setSetupFromControls();

            outbuf = new byte[SerrializedStruct<TGSetup>.TypeSize()];
            TGSetup.SaveStruct(ref outbuf, GSetup);
            if (Net.Protocol.TxRxFrame(adr, 19, ref outbuf, out inbuf, msdly) == 0)
            {
                MessageBox.Show("Конфигурация записана в устройство.");
            }
            else
            {
                MessageBox.Show("Ошибка записи конфигурации в устройства.");
            }
            ts_status.Text = inistr;
        }

        /// <summary>
        /// Requests the stored configuration with command 18 and an empty payload. A positive reply
        /// length means inbuf holds a TGSetup image, which overwrites GSetup and is then pushed to
        /// the controls.
        /// </summary>
        void toolStripBtnReadFlash_Click(object sender, EventArgs e)
        {
            string inistr = ts_status.Text;
            int msdly = 500;

            Net.Protocol.PortOpen();
            byte adr = byte.Parse(GSetup.DeviceAdr);

            byte[] inbuf;
            byte[] outbuf = null;

            if (!Net.Protocol.IsPortOpen())
            {
                MessageBox.Show("Порт недоступен.\nВыберите другой порт");
                return;
            }
            ts_status.Text = "Извлекаю конфигурацию.";
            if (Net.Protocol.TxRxFrame(adr, 18, ref outbuf, out inbuf, msdly) > 0)
            {
                TGSetup.ReadStruct(ref GSetup, inbuf);
                setControlsFromSetup();
                MessageBox.Show("Конфигурация извлечена из устройства.");
            }
            else
            {
                MessageBox.Show("Ошибка извлечения конфигурации из устройства.");
            }
            ts_status.Text = inistr;
        }

        /// <summary>
        /// Erases the device log in two phases. Command 20 starts the erase and returns a 16-bit
        /// step count that becomes the progress maximum. Command 21 is then polled, advancing one
        /// progress step per reply, until the device answers 1 in the first byte or a frame fails.
        /// </summary>
        void btnLogErase_Click(object sender, EventArgs e)
        {
            string inistr = ts_status.Text;
            int msdly = 200;
            int resu;

            Net.Protocol.PortOpen();
            byte adr = byte.Parse(GSetup.DeviceAdr);

            byte[] inbuf;
            byte[] outbuf = null;

            if (!Net.Protocol.IsPortOpen())
            {
                MessageBox.Show("Порт недоступен.\nВыберите другой порт");
                return;
            }
            ts_status.Text = "Стираю журнал.";

            frmProgress gframe = new frmProgress();

            gframe.lblStatus.Text = "Стираю журнал...";
            gframe.Text = "Очистка журнала.";
            gframe.OpenWindow();
            DoEvents();

            resu = Net.Protocol.TxRxFrame(adr, 20, ref outbuf, out inbuf, msdly);
            if (resu > 0)
            {
                gframe.prgMain.Maximum = BitConverter.ToUInt16(inbuf, 0);

                while (true)
                {
                    resu = Net.Protocol.TxRxFrame(adr, 21, ref outbuf, out inbuf, msdly);
                    if (resu > 0)
                    {
                        if (inbuf[0] == 1)
                            break;
                        else
                        {
                            gframe.prgMain.Increment(1);
                            DoEvents();
                        }
                    }
                    else
                        break;
                }
            }

            // Only a negative result is reported as an error; a zero-length reply still ends with
            // the success message and an emptied log list.
            if (resu < 0)
            {
                MessageBox.Show("Ошибка стирания журнала.");
            }
            else
            {
                MessageBox.Show("Журнал стерт.");
                bindingSourceLog.Clear();
            }
            gframe.prgMain.Value = 0;
            gframe.Close();
            ts_status.Text = inistr;
        }

        /// <summary>
        /// Downloads the stored log. Command 23 returns a header whose first 16-bit value is the
        /// log size in bytes; dividing by 16 gives the record count, so 64 gives 4 records. The
        /// header also carries the first record, with notes at offset 2, time at 6 and key at 10.
        /// </summary>
        void btnLogLoad_Click(object sender, EventArgs e)
        {
            string inistr = ts_status.Text;
            int msdly = 200;
            int resu, j= 0;
            byte[] inbuf;
            byte[] outbuf = null;

            Net.Protocol.PortOpen();
            byte adr = byte.Parse(GSetup.DeviceAdr);

            if (!Net.Protocol.IsPortOpen())
            {
                MessageBox.Show("Порт недоступен.\nВыберите другой порт");
                return;
            }
            resu = Net.Protocol.TxRxFrame(adr, 23, ref outbuf, out inbuf, msdly);
            if (resu <0)
                return;
            short lCount = (short)(BitConverter.ToUInt16(inbuf, 0) / 16);

            bindingSourceLog.Clear();
            j = 0;
            Log lg = new Log
                {
                    id = (uint)j++, //позиция в списке
                    notes = inbuf[2], //последнее событие
                    timestamp = BitConverter.ToUInt32(inbuf, 6), //метка времени
                    key = BitConverter.ToUInt64(inbuf, 10), //приложенный код
                };

            // A notes value of 255 in the header marks an empty log; the list has already been
            // cleared, so it stays empty.
            if (inbuf[2] == 255) //если журнал чистый
            {
                MessageBox.Show("Журнал пуст.");
                return;
            }
            bindingSourceLog.Add(lg);
            ts_status.Text = "Извлекаю журнал...";
            frmProgress gframe = new frmProgress();

            gframe.prgMain.Maximum = lCount;
            gframe.Text = "Извлечение журнала.";
            gframe.OpenWindow();
            DoEvents();
            // Each command 24 reply holds whole 16-byte records, with notes at byte 0, time at 4
            // and key at 8. Reading stops when the counter reaches zero or a reply is empty. A
            // failed frame closes the progress window and returns without the success message,
            // keeping the records already added.
            while (lCount > 0)
            {
                resu = Net.Protocol.TxRxFrame(adr, 24, ref outbuf, out inbuf, msdly);
                if (resu < 0)
                {
                    gframe.Close();
                    ts_status.Text = inistr;
                    return;
                }
                if (resu == 0)
                    break;

                for (int i = 0; i < resu; i += 16)
                {
                    lg = new Log
                    {
                        id = (uint)j++, //позиция в списке
                        notes = inbuf[i + 0], //последнее событие
                        timestamp = BitConverter.ToUInt32(inbuf, i + 4), //метка времени
                        key = BitConverter.ToUInt64(inbuf, i + 8), //приложенный код
                    };
                    bindingSourceLog.Add(lg);
                    // Scrolls the grid to the newest row after each record is added.
                    dataGridViewLog.FirstDisplayedCell = dataGridViewLog.Rows[dataGridViewLog.Rows.Count - 1].Cells[0];
                    gframe.prgMain.Increment(1);
                    lCount--;
                    DoEvents();
                }
            }
            gframe.prgMain.Value = 0;
            gframe.Close();
            MessageBox.Show("Журнал извлечен.");
            ts_status.Text = inistr;
        }

        //Запись информации о событии в журнале

        private void putlog(byte eventCode, uint time, ulong k)
        {
            // Adds one live event to the monitor list. pozmon numbers the rows and grows with
            // every call, adr is fixed at 126, and the grid is scrolled to the new last row.
            LogMon ls = new LogMon
            {
                id = pozmon++, //позиция в списке
                timestamp = time, //метка времени
                adr = 126,
                notes = eventCode, //последнее событие
                key = k, //приложенный код
            };
            bindingSourceMon.Add(ls);
            dataGridViewMon.FirstDisplayedCell = dataGridViewMon.Rows[dataGridViewMon.Rows.Count - 1].Cells[0];
        }

        /// <summary>
        /// Empties the monitor list and restarts row numbering from 0 for the next putlog.
        /// </summary>
        private void btnMonLogClear_Click(object sender, EventArgs e)
        {
            bindingSourceMon.Clear();
            pozmon = 0;
        }

        /// <summary>
        /// Sends command 7 with no payload. Neither the reply nor the result code is examined, so
        /// no message is shown either way.
        /// </summary>
        private void btnLogSave_Click(object sender, EventArgs e)
        {
            Net.Protocol.PortOpen();
            byte adr = byte.Parse(GSetup.DeviceAdr);

            byte[] inbuf;
            byte[] outbuf = null;

            if (!Net.Protocol.IsPortOpen())
            {
                MessageBox.Show("Порт недоступен.\nВыберите другой порт");
                return;
            }
                        Net.Protocol.TxRxFrame(adr, 7, ref outbuf, out inbuf, 200);
        }

        private void groupBox4_Enter(object sender, EventArgs e)
        {

        }

        private void groupBox13_Enter(object sender, EventArgs e)
        {

        }

        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            // Mirrors the track bar position onto the gauge.
            aGauge2.Value = trackBar1.Value;
        }

    }
}
