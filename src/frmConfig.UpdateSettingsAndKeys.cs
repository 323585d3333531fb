/*
 * Handles the configuration window's commands: device address setting, firmware checking and
 * flashing, saving and loading the settings file, and managing the key list and event log grids.
 * Device traffic goes through Net.Protocol.TxRxFrame, which sends a command frame to an address; a
 * negative result is treated as no answer. File names in Properties.Settings.Default are shared
 * state: the dialogs write them, and the updater and the save/load methods read them. GSetup holds
 * the device settings and is copied to and from the controls before XML is read or written. In the
 * key grid, keyTmp and IDrow decide whether an edit goes to a newly presented key or to the
 * selected row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Reflection;
using MiniExcelLibs;


namespace zConfig
{
    public partial class frmConfig : Form
    {
        private void btnAdrSet_Click(object sender, EventArgs e)
        {
           byte[] msg;
           byte[] cmd = null;

            // The new address is sent as a single byte in a frame addressed to 0. Convert.ToByte
            // accepts only decimal text from 0 to 255.
            cmd = new byte[1];
            cmd[0] = Convert.ToByte(this.tbAddress.Text);

            if (Net.Protocol.TxRxFrame(0, (byte)Command.CMD_SET_ADR, ref cmd, out msg, 200) < 0)
            {
                MessageBox.Show(this, "Не отвечает.\n-Проверьте настройки порта.\n-Проверьте соединение по 485-ому", "Установка адреса.");
                return;
            }

            MessageBox.Show(this, "Адрес сохранен.", "Установка адреса.");
        }

        /// <summary>
        /// index is 1-based, because tree node tags start at 1 and tag 0 means "no panel". It is
        /// shifted to a 0-based list position here. The net mode is switched only when the visible
        /// panel actually changes.
        /// </summary>
        private void DisplayPanel(int index)
        {
            if (Panels.Count < 1) return;
            index--;

            // Returning here skips Net.NetMode, so clicking the same node again does not reset the
            // network mode.
            if (VisiblePanel == Panels[index]) return; // мы уже на нужном месте

            if (VisiblePanel != null) VisiblePanel.Visible = false;

            Panels[index].Visible = true;
            VisiblePanel = Panels[index];

            Net.NetMode(index);
        }

        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            int index=0;
            // A node without a Tag throws NullReferenceException on ToString. That node is treated
            // as not selectable.
            try
            {
                index = int.Parse(e.Node.Tag.ToString());
            }
            catch(NullReferenceException)
            {
                return;
            }

            if (index == 0) return;
            DisplayPanel(index);
        }

        private void radioButtonShl_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            GroupBoxShl gbShl = (GroupBoxShl)rb.Parent;
            // The radio button's Tag gives the panel number inside its own GroupBoxShl. Each group
            // box keeps its own visible panel, separate from the main form's panels.
            int i = int.Parse(rb.Tag.ToString());
            gbShl.DisplayPanel(i);
        }

        private void btnFirmwareOpenFile_Click(object sender, EventArgs e)
        {
            // The dialog opens where the last firmware file was chosen. The choice is stored in
            // settings only, and UpDate reads it from there.
            openFileDialog1.InitialDirectory = Path.GetDirectoryName(zConfig.Properties.Settings.Default.strFirmwareFileName) + "\\";
            openFileDialog1.FileName = Path.GetFileName(zConfig.Properties.Settings.Default.strFirmwareFileName);
            openFileDialog1.Filter = "zConfig updte files|*.enc";
            openFileDialog1.Title = "Select a zConfig update file";

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    zConfig.Properties.Settings.Default.strFirmwareFileName = openFileDialog1.FileName;
                    lblFileFirmware.Text = Path.GetFileName(zConfig.Properties.Settings.Default.strFirmwareFileName);
                    DoEvents();

                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} : {1} Exception caught.", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    MessageBox.Show(ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    ts_status.Text = "Ошибка";
                }

            }
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            // UpDate reads the firmware path from settings, so this check guards the File.Open
            // inside it.
            if (!File.Exists(Properties.Settings.Default.strFirmwareFileName))
            {
                MessageBox.Show("Файл обновления не найден.", "Обновление.");
                return;
            }

            UpDate(byte.Parse(tbAddress.Text));
        }

        private void btnGetUpdate_Click(object sender, EventArgs e)
        {

            // Toolbar and menu items forward through PerformClick, so each action has a single
            // handler: this one runs the search, and mnuUpdate runs btnUpdate.
            mnuUpdateSearsh.PerformClick();
        }

        private void mnuUpdate_Click(object sender, EventArgs e)
        {
            btnUpdate.PerformClick();
        }

        private void mnuUpdateSearsh_Click(object sender, EventArgs e)
        {
            try
            {

                // CheckNewVersion reports an available update by itself and returns false only
                // when none was found, so this message covers just that case. FTP or file errors
                // land in the catch.
                if (!CheckNewVersion())
                {
                    MessageBox.Show("У вас загружена последняя версия.", "Поиск обновлений.");
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
                MessageBox.Show(ex.Message,ex.GetType().Name);
            }
        }

        private void mnuPath_Click(object sender, EventArgs e)
        {
            // Opens Explorer on the program folder, where the settings.xml default lives.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", Application.StartupPath));

        }

        /// <summary>
        /// Switches the device at adr into the mode given by mode: UpDate passes 1 to enter the
        /// loader and 0 to leave it. The device must first answer a status read. Then CMD_RESET
        /// carries the mode byte, and the answer is polled up to 100 times. Polls that return a
        /// non-positive result are retried. A reply whose first byte is 2 counts as a confirmed
        /// reset and is acknowledged with another status read. A reply with any other first byte
        /// throws at once. Each failure raises exceptProtocol, so the caller's catch shows the
        /// message.
        /// </summary>
        private void ProgDevice_Reset(TProtocol Protocol, byte adr, byte mode)
        {
            int i; // timeOut cycle
            byte[] eData;
            byte[] cmd = null;


            // The presence check comes first, so a wrong address or cable fails with its own
            // message and not as a reset failure.
            if (Protocol.TxRxFrame(adr, (byte)Command.CMD_RD_STATUS, ref cmd, out eData, 200) < 0)
            {
                throw new exceptProtocol("Оборудование не отвечает.\nПроверте адрес и кабель.");
            }

            cmd = new byte[1];
            cmd[0] = mode;
            if (Protocol.TxRxFrame(adr, (byte)Command.CMD_RESET, ref cmd, out eData, 200) < 0)
            {
                throw new exceptProtocol("Не могу перевести в СБРОС устройство.");
            }

            cmd = null;
            // i counts down the remaining poll attempts. Both loop exits lead to the resetIsOk
            // check below.
            i = 100;
            bool resetIsOk = false;

            while ((i-- != 0) && !resetIsOk)
            {
                if (Protocol.TxRxFrame(adr, (byte)Command.CMD_GET_RESET_ANSWER, ref cmd, out eData, 200) > 0)
                {
                    if (eData[0] == 2)
                        resetIsOk = true;

                    if (resetIsOk)
                    {
                        if (Protocol.TxRxFrame(adr, (byte)Command.CMD_RD_STATUS, ref cmd, out eData, 200) < 0)
                        {
                            throw new exceptProtocol("Не могу подтвердить принятие данных.");
                        }
                    }
                    else
                        throw new exceptProtocol("Нет ответа после сброса.");
                }
            }

            // Reached with resetIsOk false only when all 100 polls returned no positive reply.
            if (!resetIsOk)
            {
                throw new exceptProtocol("Нет ответа после сброса.");
            }
        }

        /// <summary>
        /// Flashes the firmware file named in settings. The file layout used here is: a 4-byte
        /// little-endian length at offset 0, the data sent to the device from offset 16 onward, and
        /// a 4-byte checksum over all preceding bytes in the last four bytes. The checksum is
        /// verified before anything is sent. Then the device enters the loader, receives the start
        /// command and 64-byte chunks, and leaves the loader. Every exception is shown in a message
        /// box, and finally restores the status text and progress bar.
        /// </summary>
        private void UpDate(byte adr)
        {
            adr = 0;
            string fileName = Properties.Settings.Default.strFirmwareFileName;
            long fileLen;
            long len;
            byte[] eData;
            byte[] data = null;
            string tmpstatus = ts_status.Text;

            try
            {
                using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open)))
                {
                    Crc crc = new Crc();

                    fileLen = reader.BaseStream.Length;
                    // The whole file is loaded once only to compute the checksum. The buffer is
                    // then dropped, and the data is re-read from the stream for sending.
                    eData = new byte[fileLen]; //заполняем массив
                    reader.Read(eData, 0, (int)fileLen);
                    reader.BaseStream.Seek(fileLen - 4, SeekOrigin.Begin);
                    UInt32 chk1 = reader.ReadUInt32();
                    // The checksum starts from seed 0 and covers fileLen - 4 bytes. For a 200-byte
                    // file that is bytes 0 to 195, compared with the UInt32 stored at bytes 196 to
                    // 199.
                    UInt32 chk2 = crc.calc(0, eData, (int)fileLen - 4);
                    eData = null;
                    if (chk1 != chk2)
                        throw new exceptProtocol("Старт загрузки во Flash.\nПоврежден файл.");

                    if (!Net.Protocol.IsPortOpen())
                    {
                        MessageBox.Show(String.Format("Порт {0} недоступен.\nВыберите другой порт", Properties.Settings.Default.PortName),
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Returning inside the using block still closes the file and runs the
                        // finally block, so the status text is restored.
                        return;
                    }

                    ts_status.Text = "Включаю загрузчик...";
                    ProgDevice_Reset(Net.Protocol, 0, 1);

                    ts_status.Text = "Обновляю...";
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    // BinaryReader reads the length little-endian, and it is re-sent in that same
                    // byte order after a leading 1. For example, len 0x00012345 becomes 01 45 23
                    // 01 00.
                    len = reader.ReadUInt32();

                    data = new byte[5];
                    data[0] = 1;
                    data[1] = (byte)(len);
                    data[2] = (byte)(len >> 8);
                    data[3] = (byte)(len >> 16);
                    data[4] = (byte)(len >> 24);

                    if (Net.Protocol.TxRxFrame(adr, (byte)Command.CMD_UPDATE, ref data, out eData, 200) < 0)
                        throw new exceptProtocol("Старт загрузки во Flash.\nИстек тайм аут.");


                    // The data sent starts after the 16-byte header and runs to the end of the
                    // file, trailing checksum bytes included.
                    reader.BaseStream.Seek(16, SeekOrigin.Begin);
                    fileLen -= 16;
                    // The maximum allows one step per chunk plus one. For a 200-byte file, 184
                    // bytes remain: the maximum is 184 / 64 + 1 = 3, and the chunks are 64, 64 and
                    // 56. For a 144-byte file, 128 bytes remain: the maximum is also 3, but only
                    // two full chunks are sent.
                    progBarUpdate.Maximum = (int)((fileLen / 64) + 1);

                    while (fileLen != 0)
                    {
                        int dlen;
                        // The last chunk takes whatever is left, which is under 64 bytes. Setting
                        // fileLen to 0 ends the loop. An exact multiple of 64 ends on a full chunk
                        // instead.
                        if (fileLen < 64)
                        {
                            dlen = (int)fileLen;
                            fileLen = 0;
                        }
                        else
                        {
                            dlen = 64;
                            fileLen = fileLen - 64;
                        }

                        eData = null;
                        data = reader.ReadBytes(dlen);


                        // Flash writes get a 2000 timeout, against 200 for the other commands in
                        // this file, since programming a block takes the device longer to answer.
                        if (Net.Protocol.TxRxFrame(adr, (byte)Command.CMD_PROG_FLASH, ref data, out eData, 2000) < 0)
                            throw new exceptProtocol("Загрузка.\nИстек тайм аут.");

                        progBarUpdate.Increment(1);
                        // DoEvents keeps the progress bar and status repainting, because the whole
                        // transfer runs on the UI thread.
                        DoEvents();
                    }
                    ts_status.Text = "Выхожу из загрузчика ";
                    ProgDevice_Reset(Net.Protocol, 0, 0);
                    MessageBox.Show("Обновление завершено.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
                MessageBox.Show(ex.Message, ex.GetType().Name);
            }
            finally
            {
                ts_status.Text = tmpstatus;
                progBarUpdate.Value = 0;
            }

        }

        /// <summary>
        /// Matches names like z5rs_up_1_2_3.ext anywhere in a file name. The three numeric groups
        /// are read as major, minor and red. The dot before the extension is an unescaped regex
        /// dot, so it matches any character.
        /// </summary>
        static Regex m_Version = new Regex(@"(z5rs_up_(?<major>\d+)_(?<minor>\d+)_(?<red>\d+).\w+)");

        /// <summary>
        /// Scans the current working directory, not necessarily the program folder, for update
        /// files. It returns the highest version found, packed as major &lt;&lt; 16 | minor
        /// &lt;&lt; 8 | red, and puts that file's name in str. If nothing matches, it returns 0 and
        /// leaves str null. A group value above 255 makes byte.Parse throw.
        /// </summary>
        private int GetLocalVersion(out string str)
        {
            DirectoryInfo di = new DirectoryInfo(".\\");
            Match m;
            byte[] Buf = { 0, 0, 0 };
            int version = 0;
            str = null;

            foreach (FileInfo fi in di.GetFiles())
            {
                m = m_Version.Match(fi.Name);
                if (m.Success)
                {
                    Buf[0] = byte.Parse(m.Groups["major"].Value);
                    Buf[1] = byte.Parse(m.Groups["minor"].Value);
                    Buf[2] = byte.Parse(m.Groups["red"].Value);

                    // For z5rs_up_1_2_3 this gives 0x010203 = 66051, so versions order correctly
                    // while each part is below 256.
                    int v = (Buf[0] << 16) + (Buf[1] << 8) + (Buf[2]);
                    if (version < v)
                    {
                        version = v;
                        str = fi.Name;
                    }
                }
            }
            return version;

        }

        /// <summary>
        /// Compares the newest local update file with the server. LastVersion first holds the local
        /// version and is raised to the server's version when GetFtpVersion returns non-zero. A
        /// non-zero result is taken as "newer version available": the firmware path in settings is
        /// pointed at NewVer, version.txt is opened in Notepad, and the user may start flashing at
        /// once. Returns false only when the server reported no version.
        /// </summary>
        private bool CheckNewVersion()
        {
            bool IsNew = true;
            string CurVer, NewVer, tmpStatus;
            TFtpClient Ftp = new TFtpClient("firmware", "<FTP_PASSWORD>", "updates.example", "z5rs");

            Ftp.Open();

            tmpStatus = ts_status.Text;
            ts_status.Text = "Проверка обновлений на сервере.";
            DoEvents();
            
            int v = GetLocalVersion(out CurVer);
            Properties.Settings.Default.LastVersion = v;

            v = Ftp.GetFtpVersion(v, out NewVer);

            if (v != 0)
            {
                Properties.Settings.Default.LastVersion = v;
                // The new file name is placed in the directory of the previously chosen firmware
                // file. That is also where version.txt is expected to be, so a later btnUpdate
                // click picks it up.
                Properties.Settings.Default.strFirmwareFileName = Path.Combine(Path.GetDirectoryName(zConfig.Properties.Settings.Default.strFirmwareFileName), NewVer);
                
                DoEvents();
                Ftp.GetFtpVersionTxtGuide();
                System.Diagnostics.Process.Start(@"C:\Windows\System32\notepad.exe", Path.Combine(Path.GetDirectoryName(zConfig.Properties.Settings.Default.strFirmwareFileName), "version.txt"));
                if (CurVer == null) CurVer = "Файл не неайден";
                string text = "Доступна новая версия обновлений --.\n"+
                    "Устаревшая версия:\t "+CurVer + "\n"+
                    "Новая версия:\t\t " + NewVer + "\n"+
                    "Выполнить обновления?\n" + "(Обновить можно и позже, нажав кнопку\"Обновить\")";
                string caption = "Поиск обновлений.";
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;

                if (MessageBox.Show(text, caption, buttons) == System.Windows.Forms.DialogResult.Yes)
                {

                    // This runs btnUpdate through the menu item, which checks that the new file
                    // exists before flashing.
                    mnuUpdate.PerformClick();
                }
            }
            else
                IsNew = false;

            // The status text is restored only on a normal return. Exceptions from the FTP calls
            // propagate to mnuUpdateSearsh_Click without restoring it.
            ts_status.Text = tmpStatus;

            Ftp.Close();
            return IsNew;
        }

        private void mnuDownLoad_Click(object sender, EventArgs e)
        {
            toolStripBtnReadFlash.PerformClick();
        }
        private void mnuUpLoad_Click(object sender, EventArgs e)
        {
            toolStripBtnWriteFlash.PerformClick();
        }

        private void mnSave_Click(object sender, EventArgs e)
        {
            // Window geometry and application settings are saved first, then GSetup is rebuilt
            // from the controls and written to the current settings file.
            SaveFormSetting();
            SaveFormParametrs();
            MessageBox.Show("Файл сохранен.", "Запись конфигурации.", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void mnOpen_Click(object sender, EventArgs e)
        {
            // Removing the executable's file name from the assembly path leaves its folder with a
            // trailing separator, so settings.xml ends up next to the program.
            String programName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string defName = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace(programName, "") + "settings.xml";

            openFileDialog1.InitialDirectory = Path.GetDirectoryName(defName) + "\\";
            openFileDialog1.FileName = Path.GetFileName(defName);
            openFileDialog1.Filter = "zConfig Files|*.xml";
            openFileDialog1.Title = "Select a zConfig File";

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    zConfig.Properties.Settings.Default.strSettingFileName = openFileDialog1.FileName;
                    tsFileConfig.Text = Path.GetFileName(zConfig.Properties.Settings.Default.strSettingFileName);
                    // strSettingFileName is set before RestoreFormParametrs, because that method
                    // reads the file named in settings.
                    RestoreFormParametrs();
                    DoEvents();

                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} : {1} Exception caught.", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    MessageBox.Show(ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    ts_status.Text = "Ошибка";
                }

            }
        }

        private void mnuSaveAs_Click(object sender, EventArgs e)
        {
            saveFileDialog1.Filter = "zConfig Files|*.xml|All files (*.*)|*.*";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.RestoreDirectory = true;

            if (this.saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The new name is stored before saving, so both SaveFormSetting and
                    // SaveFormParametrs use it, and it is persisted as the current file.
                    zConfig.Properties.Settings.Default.strSettingFileName = saveFileDialog1.FileName;
                    tsFileConfig.Text = Path.GetFileName(zConfig.Properties.Settings.Default.strSettingFileName);
                    SaveFormSetting();
                    SaveFormParametrs();
                    DoEvents();
                    MessageBox.Show("Файл сохранен.", "Запись конфигурации.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} : {1} Exception caught.", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    MessageBox.Show(ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    ts_status.Text = "Ошибка";
                }
            }
        }


        private void toolStripBtnOpen_Click(object sender, EventArgs e)
        {
            mnuOpen.PerformClick();
        }

        private void toolStripBtnSave_Click(object sender, EventArgs e)
        {
            mnuSave.PerformClick();
        }

        private void toolStripBtnSaveAs_Click(object sender, EventArgs e)
        {
            mnuSaveAs.PerformClick();
        }

        private void toolStripBtnExit_Click(object sender, EventArgs e)
        {
            mnuExit.PerformClick();
        }
        private void mnuExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }





        #region Formatting controls
        /// <summary>
        /// Copies GSetup into the controls. It also hands the device address to frmControl as a
        /// byte, so DeviceAdr must parse as 0 to 255.
        /// </summary>
        private void setControlsFromSetup()
        {
            tbNameDevice.Text =GSetup.DeviceName;
            tbPasswd.Text = GSetup.Passwd;
            tbAddress.Text = GSetup.DeviceAdr;

            frmControl.adr = byte.Parse(GSetup.DeviceAdr);

            chboxAutoRestoreAfterReset.Checked = GSetup.RestoreAfterReset;
            chboxCheckLine.Checked = GSetup.CheckLine;

            rbPowerUp1.Checked = GSetup.ActionAfterPowerUp;
            // The two radio buttons represent a single bool, so exactly one is set.
            rbPowerUp2.Checked = !GSetup.ActionAfterPowerUp;


            groupBoxShl1.RestoreBits(GSetup.shl[0]);
            groupBoxShl2.RestoreBits(GSetup.shl[1]);
            groupBoxShl3.RestoreBits(GSetup.shl[2]);

            GSetup.RestoreSiren(panSirena);
            GSetup.RestoreOut(panOut);
            GSetup.RestoreZum(panZum);
            GSetup.RestoreZamok(panZamok);

            // The track bar holds tenths of a second. A value of 25 shows 2.5, and 0 falls into
            // the third format section and shows "Zero".
            float t = trackBarTimeWork.Value / 10.0f;
            lblTimeWork.Text = string.Format("Время работы {0:#,##0.0;(#,##0.0);Zero} сек.", t);
        }

        /// <summary>
        /// Loads GSetup from the settings file in settings and fills the controls. If that file is
        /// missing, the name falls back to settings.xml beside the program. If that file is missing
        /// as well, it is created from the current controls. In both fallback cases nothing is
        /// read, and the controls keep their values.
        /// </summary>
        private void RestoreFormParametrs()
        {
            if (!File.Exists(zConfig.Properties.Settings.Default.strSettingFileName))
            {
                String programName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
                string defName = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace(programName, "") + "settings.xml";
                zConfig.Properties.Settings.Default.strSettingFileName = defName;

                if (!File.Exists(defName))
                {
                    SaveFormParametrs();
                }
                return;
            }
            GSetup = TGSetup.ReadXml(zConfig.Properties.Settings.Default.strSettingFileName);
            setControlsFromSetup();
        }
        #endregion

        #region Formatting Settings

        /// <summary>
        /// Mirrors setControlsFromSetup. The shl entries are passed by ref so each group box writes
        /// its bits straight into the GSetup array slot.
        /// </summary>
        private void setSetupFromControls()
        {
            GSetup.DeviceName= tbNameDevice.Text;
            GSetup.DeviceAdr =tbAddress.Text;
            GSetup.Passwd= tbPasswd.Text;

            GSetup.RestoreAfterReset = chboxAutoRestoreAfterReset.Checked;
            GSetup.CheckLine=(chboxCheckLine.Checked);
            GSetup.ActionAfterPowerUp=(rbPowerUp1.Checked);
            groupBoxShl1.SaveBits(ref GSetup.shl[0]);
            groupBoxShl2.SaveBits(ref GSetup.shl[1]);
            groupBoxShl3.SaveBits(ref GSetup.shl[2]);
            GSetup.SaveSiren(panSirena);
            GSetup.SaveZum(panZum);
            GSetup.SaveZamok(panZamok);
            GSetup.SaveOut(panOut);
        }
        /// <summary>
        /// The controls are copied into GSetup first, so the written XML reflects what is on
        /// screen, not the last loaded state.
        /// </summary>
        private void SaveFormParametrs()
        {
            setSetupFromControls();

            TGSetup.WriteXml(zConfig.Properties.Settings.Default.strSettingFileName,GSetup);
        }

        #endregion

        #region FormParams
        /// <summary>
        /// Applies the window geometry, splitter position and port name saved by SaveFormSetting.
        /// It also shows the current settings and firmware file names.
        /// </summary>
        private void RestoreFormSetting()
        {
            this.Left = Properties.Settings.Default.FormLeft;
            this.Top = Properties.Settings.Default.FormTop;
            this.Width = Properties.Settings.Default.FormWidth;
            this.Height = Properties.Settings.Default.FormHeight;
            this.WindowState = Properties.Settings.Default.formState;
            this.splitContainer1.SplitterDistance = Properties.Settings.Default.split1Widh;
            tsFileConfig.Text = Path.GetFileName(zConfig.Properties.Settings.Default.strSettingFileName);
            lblFileFirmware.Text = Path.GetFileName(zConfig.Properties.Settings.Default.strFirmwareFileName);
            frmControl.ComPort.Text = Properties.Settings.Default.PortName;
        }
        private void SaveFormSetting()
        {
            Properties.Settings.Default.split1Widh = this.splitContainer1.SplitterDistance;
            Properties.Settings.Default.formState = this.WindowState;

            // In the maximized or minimized state, Left, Top, Width and Height describe that
            // state. RestoreBounds is stored instead so the normal-size window comes back on the
            // next start.
            if (this.WindowState == FormWindowState.Normal)
            {
                Properties.Settings.Default.FormLeft = this.Left;
                Properties.Settings.Default.FormTop = this.Top;
                Properties.Settings.Default.FormWidth = this.Width;
                Properties.Settings.Default.FormHeight = this.Height;
            }
            else//maximaze state
            {
                Properties.Settings.Default.FormLeft = this.RestoreBounds.Left;
                Properties.Settings.Default.FormTop = this.RestoreBounds.Top;
                Properties.Settings.Default.FormWidth = this.RestoreBounds.Width;
                Properties.Settings.Default.FormHeight = this.RestoreBounds.Height;
            }
            // Save persists every user setting, including file names changed by the dialogs and
            // CheckNewVersion.
            Properties.Settings.Default.Save();
        }


        #endregion

        #region KeyControl

        /// <summary>
        /// Called with a key read from a reader. The top byte of id is cleared, leaving the seven
        /// bytes the grid stores and displays. A key already in the grid is only selected. A new
        /// key becomes keyTmp and fills the edit fields, waiting for btnKeyAdd.
        /// </summary>
        public void KeyPresent(W1Key key)
        {
            // For example, 0x0102030405060708 becomes 0x0002030405060708, which KeyConvertToHex
            // shows as 08-07-06-05-04-03-02.
            key.id = key.id & 0x00FFFFFFFFFFFFFF; // без первого байта

            if ((getIdxKey(key.id) != (-1)))
            {
                int t = dGVKeys.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value.Equals(key.id)).First().Index;

                dGVKeys.Rows[t].Selected = true;
                DoEvents();
                btnKeyAdd.Enabled = false;
                return;
            }
            keyTmp = key;
            txtbUser.Text = "";
            lblKey.Text = KeyConvertToHex(key.id);
            chbUser.Checked = false;
            btnKeyAdd.Enabled = true;
        }
        /// <summary>
        /// Replaces the grid with the device's key list. The count is read first, then each key is
        /// requested in turn. A device key that matches a local key is replaced by a clone of the
        /// local one, so its owner name and blocked flag survive the download.
        /// </summary>
        private void btnKeyDownLoad_Click(object sender, EventArgs e)
        {
            Net.Protocol.PortOpen();
            byte adr = byte.Parse(GSetup.DeviceAdr);
            // This snapshot is taken before bindingSource.Clear, so the matching below works on
            // the key list as it was before the download.
            List<W1Key> tmpKeys = new List<W1Key>(g_Keys);
            int i;
            byte[] eData;
            byte[] cmd = null;

            if (!Net.Protocol.IsPortOpen())
            {
                MessageBox.Show("Порт недоступен.\nВыберите другой порт");
                return;
            }

            ts_status.Text = "Извлекаю ключи.";
            cmd = new byte[2] { 0, 0 }; 
            Net.Protocol.TxRxFrame(adr, (byte)Command.CMD_GET_CNT_KEYS, ref cmd, out eData, 200);
            // The reply's first two bytes are the key count, little-endian. A count of 0 leaves
            // the grid empty.
            ushort key_count = BitConverter.ToUInt16(eData, 0);

            bindingSource.Clear();

            for (i = 0; i < key_count; i++)
            {
                Net.Protocol.TxRxFrame(adr, (byte)Command.CMD_GET_NEXT_KEY, ref cmd, out eData, 200);
                W1Key key = new W1Key(eData);
                int j = key.SearshKey(tmpKeys);
                if (j != -1)
                    key = (W1Key)tmpKeys.ElementAt(j).Clone();

                bindingSource.Add(key);
            }

            MessageBox.Show("Ключи считаны.");
        }

        /// <summary>
        /// Sends every key in g_Keys to the device, then asks it to save them. The count request is
        /// sent first, and its reply is not used here. The success message appears only when
        /// CMD_SAVE_KEYS returns exactly 0.
        /// </summary>
        private void btnKeyUpLoad_Click(object sender, EventArgs e)
        {
            Net.Protocol.PortOpen();
            byte adr = byte.Parse(GSetup.DeviceAdr);
            byte[] eData;
            byte[] cmd = null;

            if (!Net.Protocol.IsPortOpen())
            {
                MessageBox.Show("Порт недоступен.\nВыберите другой порт");
                return;
            }

            ts_status.Text = "Загружаю ключи.";
            cmd = new byte[2] { 0, 0 }; 
            Net.Protocol.TxRxFrame(adr, (byte)Command.CMD_GET_CNT_KEYS, ref cmd, out eData, 200);

            foreach (W1Key key in g_Keys)
            {
                // Each key goes out as its 8-byte little-endian id. A blocked key is marked by
                // setting the eighth byte, which masked ids leave at 0, to 0xFF.
                cmd = BitConverter.GetBytes(key.id);
                if (key.blk)
                    cmd[7] = 0xff;
                Net.Protocol.TxRxFrame(adr, (byte)Command.CMD_SET_WR_KEY, ref cmd, out eData, 200);
            }
            cmd = null;
            if (Net.Protocol.TxRxFrame(adr, (byte)Command.CMD_SAVE_KEYS, ref cmd, out eData, 200) == 0)
                MessageBox.Show("Ключи записаны.");
        }

        private void btnKeyDel_Click(object sender, EventArgs e)
        {
            // IDrow is reset after deleting, so a second delete needs a new row selection and
            // cannot remove the row that slid into the same position.
            if (IDrow >= 0)
            {
                bindingSource.RemoveAt(IDrow);
                MessageBox.Show("Record Deleted Successfully!");
                IDrow = -1;
            }
            else
                MessageBox.Show("Please Select Record to Delete");

        }

        /// <summary>
        /// Fills the edit fields from row r: column 1 holds the owner, column 2 the blocked flag,
        /// and column 0 the id shown as hex. Setting these fields raises their change handlers,
        /// which write the same values back to the row.
        /// </summary>
        private void SetRowEdit(int r,DataGridView dg)
        {
            txtbUser.Text = dg.Rows[r].Cells[1].Value.ToString();
            chbUser.Checked = (bool)dg.Rows[r].Cells[2].Value;
            lblKey.Text = (KeyConvertToHex(dg.Rows[r].Cells[0].Value.ToString()));
            
        }

        private void dGVKeys_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            DataGridView dv = sender as DataGridView;
            // When the grid shows an empty new-row line it is excluded, so clicking it does not
            // select an unbound row.
            int max = dv.Rows.Count - (dv.AllowUserToAddRows ? 1 : 0);
            if (e.RowIndex < 0 || e.RowIndex >= max) return;

            IDrow = e.RowIndex;
            SetRowEdit(IDrow,dv);
        }

        /// <summary>
        /// A pending keyTmp takes priority. While a presented key is not yet added, typing renames
        /// it and not the selected row.
        /// </summary>
        private void txtbUser_TextChanged(object sender, EventArgs e)
        {
            if (keyTmp != null)
            {
                keyTmp.name = txtbUser.Text;
                return;
            }

            if (IDrow >= 0)
            {
                dGVKeys.Rows[IDrow].Cells[1].Value = txtbUser.Text;
                return;
            }
        }

        /// <summary>
        /// Same rule as for the owner name: a pending keyTmp gets the blocked flag, and otherwise
        /// the selected row does.
        /// </summary>
        private void chbUser_CheckedChanged(object sender, EventArgs e)
        {
       
            if (keyTmp != null)
            {
                keyTmp.blk = chbUser.Checked;
                return;
            }
            
            if (IDrow >= 0)
            {
                dGVKeys.Rows[IDrow].Cells[2].Value = chbUser.Checked;
                return;
            }
        }

        private void dGVKeys_CellClick(object sender, DataGridViewCellEventArgs e)
        {
           
            DataGridView dv = sender as DataGridView;
            int max=dv.Rows.Count - (dv.AllowUserToAddRows ? 1 : 0);
            if (e.RowIndex < 0 || e.RowIndex >= max) return;

            IDrow = e.RowIndex;
            SetRowEdit(IDrow,dv);
        }
        /// <summary>
        /// A fresh W1Key is added, and keyTmp is cleared so later edits in the fields go to
        /// selected rows again.
        /// </summary>
        private void btnKeyAdd_Click(object sender, EventArgs e)
        {
            if (keyTmp != null)
            {
                
                bindingSource.Add( new W1Key { id = keyTmp.id, blk = keyTmp.blk, name = keyTmp.name });
                keyTmp = null;
            }
            btnKeyAdd.Enabled = false;
        }

        private void btnKeyImportExcel_Click(object sender, EventArgs e)
        {
            OpenFileDialog fdlg = new OpenFileDialog();
            fdlg.Title = "Select file";
            // The dialog starts in the folder of the firmware file, not in that of the last Excel
            // file.
            fdlg.InitialDirectory = Path.GetDirectoryName(zConfig.Properties.Settings.Default.strFirmwareFileName) + "\\";
            fdlg.Filter = "Excel Sheet(*.xlsx)|*.xlsx|All Files(*.*)|*.*"; //file extensions  
            fdlg.FilterIndex = 1;
            fdlg.RestoreDirectory = true;
            if (fdlg.ShowDialog() == DialogResult.OK)
            {
                if (fdlg.FileName != string.Empty)
                {
                    Properties.Settings.Default.strExcelFileName = fdlg.FileName;
                    ExcelKeyFileOpen();
                }
                else
                { MessageBox.Show("chose Excel sheet path..", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        }
        private void btnKeyExportExcel_Click(object sender, EventArgs e)
        {
            SaveFileDialog fdlg = new SaveFileDialog();
            fdlg.Filter = "Excel Sheet(*.xlsx)|*.xlsx";
            fdlg.RestoreDirectory = true;
            if (fdlg.ShowDialog() == DialogResult.OK)
            {
                // The column headers written here are the same ones ExcelKeyFileOpen reads, so an
                // exported sheet can be imported back. Ids are written as hex strings.
                MiniExcel.SaveAs(fdlg.FileName, g_Keys.Select(k => new Dictionary<string, object> {
                    { "Ключ", KeyConvertToHex(k.id) }, { "Владелец", k.name }, { "Блокирован", k.blk } }), overwriteFile: true);
                Properties.Settings.Default.strExcelFileName = fdlg.FileName;
            }
        }

        // Список ключей из файла Excel: ключ XX-XX-XX-XX-XX-XX-XX, владелец, блокирован.
        private void ExcelKeyFileOpen()
        {
            // Returns quietly if the file is gone. Otherwise the grid is cleared and refilled from
            // the sheet, so keys not in the sheet are dropped. useHeaderRow makes each row a
            // dictionary keyed by the header names.
            if (!File.Exists(Properties.Settings.Default.strExcelFileName))
                return;
            bindingSource.Clear();
            foreach (var row in MiniExcel.Query(Properties.Settings.Default.strExcelFileName, useHeaderRow: true).Cast<IDictionary<string, object>>())
                bindingSource.Add(new W1Key { id = KeyConvertToUInt64(row["Ключ"].ToString()),
                    name = Convert.ToString(row["Владелец"]), blk = Convert.ToBoolean(row["Блокирован"]) });
        }

        //release object 
        private void releaseObject(object obj)
        {
            try
            {
                // Releases the COM reference and forces a garbage collection whether or not the
                // release succeeds.
                Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                MessageBox.Show("Exception Occured while releasing object " + ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
        }

        //Convert hex string to byte array 
        public static byte[] StringToByteArray(string hex)
        {
            // Takes every even position and converts the two hex characters starting there. For
            // example, "0A1B" gives { 0x0A, 0x1B }.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Parses "XX-XX-..." hex bytes into an id, with the first part as the lowest byte. The
        /// eighth byte is always cleared, so the result matches ids masked in KeyPresent. For
        /// example, 08-07-06-05-04-03-02 gives 0x0002030405060708.
        /// </summary>
        public UInt64 KeyConvertToUInt64(string key)
        {
            string[] tmps = key.Split('-');
            byte[] tmpKey = new byte[8];
            int i = 0;
            foreach (string s in tmps)
                tmpKey[i++] = Convert.ToByte(s, 16);

            tmpKey[7] = 0;

            return (BitConverter.ToUInt64(tmpKey, 0));
        }
        /// <summary>
        /// Shows bytes 0 to 6 of the id, lowest first. The eighth byte is never shown, so blocked
        /// or unmasked top bytes do not affect the text.
        /// </summary>
        public string KeyConvertToHex(UInt64 key)
        {
            byte[] b = BitConverter.GetBytes(key);
            return String.Format("{0:X02}-{1:X02}-{2:X02}-{3:X02}-{4:X02}-{5:X02}-{6:X02}",
                b[0], b[1], b[2], b[3], b[4], b[5], b[6]);
        }

        public string KeyConvertToHex(string key)
        {
            // The string is the decimal form of the id as stored in a grid cell. It is parsed back
            // to UInt64 before being formatted the same way.
            byte[] b = BitConverter.GetBytes(Convert.ToUInt64(key));
            return String.Format("{0:X02}-{1:X02}-{2:X02}-{3:X02}-{4:X02}-{5:X02}-{6:X02}",
                b[0], b[1], b[2], b[3], b[4], b[5], b[6]);
        }
        /// <summary>
        /// Column 0 holds numeric ids. Only values that parse as UInt64 are shown as hex, and
        /// anything else keeps its default text.
        /// </summary>
        private void dGVKeys_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == 0 && e.Value != null)
            {
                UInt64 num = 0;
                if (UInt64.TryParse(e.Value.ToString(), out num))
                {
                    e.Value = KeyConvertToHex(num);
                    e.FormattingApplied = true;
                }
            }
        }

        private void label3_Click(object sender, EventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Turns raw log values into readable text: column 1 holds Unix seconds and column 2 an
        /// event code. The whole method is in an empty catch, so any lookup or cast failure leaves
        /// the cell with its default text.
        /// </summary>
        private void dataGridViewLog_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            try
            {
                if (e.ColumnIndex == 1 && e.Value != null)
                {
                    uint num = 0;
                    if (uint.TryParse(e.Value.ToString(), out num))
                    {
                        // Seconds are counted from 1970-01-01 and then converted to local time.
                        // For example, 86400 is 02/01/70 00:00:00 UTC, shifted by the local
                        // offset.
                        e.Value = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(num).ToLocalTime().ToString("dd/MM/yy   HH:mm:ss");
                        e.FormattingApplied = true;
                    }
                }
                else if (e.ColumnIndex == 2 && e.Value != null)
                {
                    byte num = 0;
                    if (byte.TryParse(e.Value.ToString(), out num))
                    {
                        // The event code selects both the message text and the row colour, and the
                        // colour is applied to the whole row below.
                        z5eventTab evnt = eventData.getEvnt(num);

                        DataGridView dv = sender as DataGridView;
                        Log l = dv.Rows[e.RowIndex].DataBoundItem as Log;
                        string name="";
                        Color color = evnt.col;

                        // For notes value 0, an owner must be found in the key grid. An unknown
                        // key replaces the text with the foreign-key message and colours the row
                        // LightCoral.
                        if (l != null && (l.notes == 0))  // код события карты, аварий, взятия и снятия под охрану
                        {

                            name = getUserNameFromKey(l.key);

                            if (name == "")
                            { e.Value = "Приложен чужой ключ.";

                                color = Color.LightCoral;
                            }
                            else
                                e.Value = evnt.str + name;
                        }else
                        {
                            // Notes values 1, 3 and 0x43 get the owner name appended if it is
                            // known, and an empty string otherwise. Other values show only the
                            // event text.
                            if(l !=null && (l.notes == 1 || l.notes == 3 || l.notes == 0x43))
                                e.Value = evnt.str + getUserNameFromKey(l.key);
                            else
                                e.Value = evnt.str;
                        }
                        dv.Rows[e.RowIndex].DefaultCellStyle.BackColor = color;
                        e.FormattingApplied = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up the owner shown in the key grid for an id. The top byte is cleared to match
        /// stored ids. When no row matches, First throws and the catch returns an empty string,
        /// which callers treat as an unknown key.
        /// </summary>
        private string getUserNameFromKey(UInt64 id)
        {
            try
            {
                UInt64 kid = id & 0x00FFFFFFFFFFFFFF;
                int t = dGVKeys.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value.Equals(kid)).First().Index;
                return dGVKeys.Rows[t].Cells[1].Value.ToString();
            }
            catch
            {
                return ("");
            }
        }
    }
}
