/*
 * Configures a device over a serial link from one main window. On load it turns the pages of a
 * hidden tab control into panels that can be swapped, restores saved window settings and
 * parameters, and builds a menu of the serial ports present. It also binds the key, log and
 * monitoring grids to in-memory lists and starts NetWake's timer. A FrmControl object sits between
 * the form and NetWake: the constructor gives it three callbacks and the status-bar labels it
 * writes, then wraps it in NetWake. Raw ADC readings arrive through GetAdc and move three gauges,
 * whose range events recolor a matching LED and label. The device address lives in three places
 * (the address text box, GSetup.DeviceAdr and frmControl.adr), which are updated together both
 * when it is typed and when it is read back from the device.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Linq;

namespace zConfig
{   
    public partial class frmConfig : Form
    {
        /// <summary>
        /// Filled once during load with the first control of each tab page, in tab-page order.
        /// </summary>
        List<Panel> Panels = new List<Panel>();  //Сиписок шаблонов страниц

        private Panel VisiblePanel;

        /// <summary>
        /// Holds the device address as a decimal string; both the address text box handler and the
        /// address read-back write it together with frmControl.adr.
        /// </summary>
        public TGSetup GSetup = new TGSetup();  //Cтруртура с настройками устройства

        /// <summary>
        /// Backs the keys grid through bindingSource; getIdxKey searches it by id.
        /// </summary>
        private List<W1Key> g_Keys = new List<W1Key>();

        /// <summary>
        /// Created in SetKeyHeader; the log and monitor sources are created in SetLogHeader and
        /// SetMonitoringHeader, so all three stay null until the form has loaded.
        /// </summary>
        private BindingSource bindingSource;
        private BindingSource bindingSourceLog;
        private BindingSource bindingSourceMon;

        /// <summary>
        /// Filled by name from aGauge0 in the constructor; only their Name values are used, as the
        /// keys aGauge_ValueInRangeChanged compares against.
        /// </summary>
        private AGaugeRange KzRange;
        private AGaugeRange ALERT1;
        private AGaugeRange ALERT2;
        private AGaugeRange ALERT3;
        private AGaugeRange Sensor2Range;
        private AGaugeRange NORM;
        private AGaugeRange BREAK;

        /// <summary>
        /// Receives this form's callbacks and status labels in the constructor before NetWake is
        /// built around it.
        /// </summary>
        FrmControl frmControl;
        NetWake Net;

        private List<Log> g_Logs = new List<Log>();
        private List<LogMon> monitorLogs = new List<LogMon>();
       

        UInt32 pozmon = 1;
    

        /// <summary>
        /// Last value taken from trackBarTimeWork, in tenths of a second.
        /// </summary>
        int trackValue = 0;
        /// <summary>
        /// Grid the lock time must sit on: 1 for lock type 0, otherwise 10, as set by
        /// radioBtnZamok_CheckedChanged.
        /// </summary>
        int smallChangeValue = 1;
        /// <summary>
        /// Set while trackBarTimeWork_ValueChanged writes a snapped value back, so the ValueChanged
        /// raised by that write returns at once instead of snapping again.
        /// </summary>
        bool blockRecursion = false;

        evnt_t eventData = new evnt_t();

        W1Key keyTmp;

        int IDrow = -1; //Идентифкатор удаляемой строки из БД ключей

        private System.ComponentModel.IContainer components;
        private ToolStrip toolStrip1;
        private ToolStripButton toolStripBtnReadFlash;
        private ToolStripButton toolStripBtnOpen;
        private SplitContainer splitContainer1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel toolStripStatusLblCom;
        private ToolStripStatusLabel toolStripStatusLabel3;
        private ToolStripStatusLabel ts_status;
        private ToolStripStatusLabel toolStripStatusLabel4;
        private ToolStripStatusLabel toolStripStatusLblVFW;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem помощьToolStripMenuItem;
        private ToolStripMenuItem mnuUpdateSearsh;
        private ToolStripMenuItem mnuUpdate;
        private ToolStripMenuItem mnuPath;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem mnuAbout;
        private ImageList imageList1;
        private ToolTip toolTip1;
        private Panel panPages;
        private ToolStripMenuItem mnuOpen;
        private ToolStripMenuItem mnuSave;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem mnuExit;
        private OpenFileDialog openFileDialog1;
        private SaveFileDialog saveFileDialog1;
        private Timer timer1;
        private ToolStripStatusLabel toolStripStatusLabel2;
        private ToolStripStatusLabel tsFileConfig;
        private ToolStripButton toolStripBtnSave;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton toolStripBtnWriteFlash;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem mnuDownLoad;
        private ToolStripMenuItem mnuUpLoad;
        private ToolStripButton toolStripBtnExit;
        private ToolStripButton toolStripBtnSaveAs;
        private ToolStripMenuItem mnuSaveAs;
        private TabControl tabMenu;
        private TabPage tabGeneral;
        private Panel panel1;
        private GroupBox groupBox2;
        private TextBox tbAddress;
        private Label label15;
        private Label label16;
        private TextBox tbNameDevice;
        private Label label10;
        private TabPage tabShleif1;
        private Panel panelInput1;
        private Panel panelIn1;
        private Label label11;
        private TabPage tabShleif2;
        private Panel panel3;
        private Panel panelIn2;
        private Label label12;
        private TabPage tabSiren;
        private Panel panel4;
        private Panel panSirena;
        private GroupBox gbSirenAlarmOnTime;
        private RadioButton radioButton36;
        private RadioButton radioButton37;
        private RadioButton radioButton38;
        private RadioButton radioButton39;
        private RadioButton radioButton40;
        private GroupBox gbSirenAlarmOff;
        private RadioButton radioButton16;
        private RadioButton radioButton19;
        private GroupBox gbSirenAlarmOn;
        private RadioButton radioButton20;
        private RadioButton radioButton21;
        private Label label13;
        private TabPage tabZummer;
        private Panel panel6;
        private Panel panZum;
        private GroupBox gbZumOnTimeAlarm;
        private RadioButton radioButton25;
        private RadioButton radioButton30;
        private RadioButton radioButton33;
        private RadioButton radioButton34;
        private RadioButton radioButton35;
        private GroupBox gbZumMode;
        private CheckBox checkBox4;
        private CheckBox checkBox3;
        private CheckBox checkBox2;
        private CheckBox checkBox1;
        private Label label4;
        private TabPage tabZamok;
        private Panel panel7;
        private Panel panZamok;
        private GroupBox gbLocTime;
        private Label lblTimeWork;
        private TrackBar trackBarTimeWork;
        private GroupBox gbLocType;
        private RadioButton radioButton31;
        private RadioButton radioButton32;
        private Label label5;
        private TabPage tabKeys;
        private Panel panel8;
        private Panel panel12;
        private Label label6;
        private TabPage tabMonitoring;
        private Panel panel9;
        private Panel panel15;
        private DataGridView dataGridViewMon;
        private Label label7;
        private TabPage tabLogs;
        private Panel panel10;
        private Panel panel13;
        private Panel panel14;
        private Button btnLogLoad;
        private Button btnLogSave;
        private DataGridView dataGridViewLog;
        private Label label8;
        private TabPage tabShleif3;
        private Panel panel5;
        private Panel panelIn3;
        private Label label1;
        private TextBox tbPasswd;
        private Label label2;
        private CheckBox chboxCheckLine;
        private CheckBox chboxAutoRestoreAfterReset;
        private Panel panKeys;
        private DataGridView dGVKeys;
        private Button btnKeyDownLoad;
        private Button btnKeyUpLoad;
        private Button btnKeyImportExcel;
        private Button btnKeyDel;
        private Button btnKeyExportExcel;
        private Button btnKeyAdd;
        private GroupBox groupBox19;
        private Label lblKey;
        private Label label26;
        private TabPage tabShleifStatus;
        private Panel panel18;
        private Panel panel19;
        private Label label14;
        private Panel panel20;
        private LedBulb ledBulb0;
        private Label lblShl0;
        private AGauge aGauge0;
        private GroupBox groupBox1;
        private RadioButton rbPowerUp2;
        private RadioButton rbPowerUp1;
        private TabPage tabUpdate;
        private Panel panel21;
        private GroupBox groupBox21;
        private Button btnGetUpdate;
        private ProgressBar progBarUpdate;
        private Button btnFirmwareOpenFile;
        private Button btnUpdate;
        private Label lblFileFirmware;
        private Label label23;
        private Label label24;
        private GroupBoxShl groupBoxShl1;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private RadioButton radioButton3;
        private Panel panel26;
        private TabControl tabShl1;
        private TabPage tabPage4;
        private Panel panel27;
        private TabPage tabPage5;
        private Panel panel28;
        private GroupBox groupBox4;
        private TabPage tabPage6;
        private Panel panel29;
        private GroupBox groupBox12;
        private LedBulb ledBulb2;
        private Label lblShl2;
        private GroupBox groupBox8;
        private LedBulb ledBulb1;
        private Label lblShl1;
        private GroupBox groupBox7;
        private CheckBox chbUser;
        private TextBox txtbUser;
        private Label lblUser;
        private Button btnAdrSet;
        private Button btnAdrGet;
        private Label lblAdcSrc;
        private AGauge aGauge2;
        private AGauge aGauge1;
        private Button btnLogErase;
        private Button btnMonLogClear;
        private GroupBox groupBox9;
        private RadioButton radioButton7;
        private RadioButton radioButton4;
        private GroupBox groupBox3;
        private GroupBox groupBox10;
        private GroupBox groupBox11;
        private RadioButton radioButton29;
        private RadioButton radioButton42;
        private RadioButton radioButton28;
        private RadioButton radioButton27;
        private RadioButton radioButton18;
        private RadioButton radioButton8;
        private GroupBox groupBox13;
        private RadioButton radioButton48;
        private RadioButton radioButton49;
        private RadioButton radioButton47;
        private RadioButton radioButton43;
        private GroupBox groupBox15;
        private RadioButton radioButton52;
        private RadioButton radioButton53;
        private GroupBox groupBox14;
        private RadioButton radioButton50;
        private RadioButton radioButton51;
        private GroupBox groupBox16;
        private RadioButton radioButton54;
        private RadioButton radioButton55;
        private GroupBoxShl groupBoxShl2;
        private RadioButton radioButton11;
        private RadioButton radioButton12;
        private RadioButton radioButton13;
        private Panel panel2;
        private TabControl tabShl2;
        private TabPage tabPage1;
        private Panel panel11;
        private GroupBox groupBox5;
        private RadioButton radioButton14;
        private RadioButton radioButton15;
        private GroupBox groupBox6;
        private RadioButton radioButton17;
        private RadioButton radioButton22;
        private GroupBox groupBox17;
        private RadioButton radioButton23;
        private RadioButton radioButton24;
        private TabPage tabPage2;
        private Panel panel17;
        private GroupBox groupBox18;
        private RadioButton radioButton26;
        private RadioButton radioButton41;
        private GroupBox groupBox20;
        private RadioButton radioButton44;
        private RadioButton radioButton45;
        private GroupBox groupBox22;
        private RadioButton radioButton46;
        private RadioButton radioButton56;
        private TabPage tabPage3;
        private Panel panel22;
        private GroupBox groupBox23;
        private RadioButton radioButton57;
        private RadioButton radioButton58;
        private GroupBox groupBox24;
        private RadioButton radioButton59;
        private RadioButton radioButton60;
        private GroupBox groupBox25;
        private RadioButton radioButton61;
        private RadioButton radioButton62;
        private GroupBoxShl groupBoxShl3;
        private RadioButton radioButton65;
        private RadioButton radioButton66;
        private RadioButton radioButton67;
        private Panel panel23;
        private TabControl tabShl3;
        private TabPage tabPage7;
        private Panel panel24;
        private GroupBox groupBox26;
        private RadioButton radioButton68;
        private RadioButton radioButton69;
        private GroupBox groupBox27;
        private RadioButton radioButton70;
        private RadioButton radioButton71;
        private GroupBox groupBox28;
        private RadioButton radioButton72;
        private RadioButton radioButton73;
        private TabPage tabPage8;
        private Panel panel25;
        private GroupBox groupBox29;
        private RadioButton radioButton74;
        private RadioButton radioButton75;
        private GroupBox groupBox30;
        private RadioButton radioButton76;
        private RadioButton radioButton77;
        private GroupBox groupBox31;
        private RadioButton radioButton78;
        private RadioButton radioButton79;
        private TabPage tabPage9;
        private Panel panel30;
        private GroupBox groupBox32;
        private RadioButton radioButton80;
        private RadioButton radioButton81;
        private GroupBox groupBox33;
        private RadioButton radioButton82;
        private RadioButton radioButton83;
        private GroupBox groupBox34;
        private RadioButton radioButton84;
        private RadioButton radioButton85;
        private RadioButton radioButton87;
        private RadioButton radioButton86;
        private TabPage tabOut;
        private Panel panel31;
        private Panel panel32;
        private Panel panOut;
        private Label label21;
        private GroupBoxShl gbOut2;
        private RadioButton radioButton91;
        private RadioButton radioButton92;
        private RadioButton radioButton93;
        private GroupBoxShl gbOut1;
        private RadioButton radioButton88;
        private RadioButton radioButton89;
        private RadioButton radioButton90;
        private TrackBar trackBar1;
        private TreeView treeView1;

        /// <summary>
        /// Returns the list index of the key with the given id, or -1 when the list is empty or no
        /// key matches; with duplicate ids the first match wins.
        /// </summary>
        int getIdxKey(UInt64 id)
        {
            if (g_Keys.Count == 0)
            {
                return -1;
            }
            return g_Keys.FindIndex(k => k.id == id);
        }

        /// <summary>
        /// Static pass-through to Application.DoEvents, which handles queued window messages before
        /// returning; GetAdc calls it after each gauge update.
        /// </summary>
        public static void DoEvents()
        {
            Application.DoEvents();
        }       

        public frmConfig()
        {
            // Необходимый вызов для конструктора.
            InitializeComponent();

            // Only aGauge0's ranges are read, and the range handler compares names alone, so a
            // range on aGauge1 or aGauge2 is recognised only if it carries one of these same
            // names.
            KzRange = this.aGauge0.GaugeRanges.FindByName("KZ0");
            ALERT1 = this.aGauge0.GaugeRanges.FindByName("Alert0");
            ALERT2 = this.aGauge0.GaugeRanges.FindByName("Alert2");
            ALERT3 = this.aGauge0.GaugeRanges.FindByName("Alert4");
            Sensor2Range = this.aGauge0.GaugeRanges.FindByName("Dat20");
            NORM = this.aGauge0.GaugeRanges.FindByName("Norm0");
            BREAK = this.aGauge0.GaugeRanges.FindByName("Break0");


            // Callbacks and status-bar labels are all attached to FrmControl before NetWake is
            // constructed with it, so the object is fully set up by the time Net receives it.
            frmControl = new FrmControl();
            frmControl.funKey = new FrmControl.delegateGetKey(KeyPresent);
            frmControl.putLOG = new FrmControl.delegatePutLog(putlog);
            frmControl.funGetAdc = new FrmControl.delegateGetAdc(GetAdc);
            
            frmControl.ComPort = toolStripStatusLblCom;
            frmControl.Status = ts_status;
            frmControl.VerFW = toolStripStatusLblVFW;
            frmControl.lblAdc = lblAdcSrc;
            Net = new NetWake(frmControl);

        }

        /// <summary>
        /// Each gauge's Tag holds its channel number as text; the label reads the raw value from
        /// Net.adc rather than the gauge value and divides by 1000, so a reading of 4700 shows as
        /// 4.70 followed by k, with the decimal separator taken from the current culture.
        /// </summary>
        private void aGauge_ValueChanged(object sender, EventArgs e)
        {
            AGauge ag = sender as AGauge;
            int idx = int.Parse(ag.Tag.ToString());
            float f = Net.adc[idx] / 1000.0f;
            ag.GaugeLabels[0].Text = f.ToString("n2") + "k";
        }

        /// <summary>
        /// Pairs a gauge with the first LedBulb and the first Label in its parent GroupBox whose
        /// Tag equals the gauge's Tag string, so each gauge must sit directly in a GroupBox holding
        /// its LED and label.
        /// </summary>
        private void aGauge_ValueInRangeChanged(object sender, ValueInRangeChangedEventArgs e)
        {
            AGauge ag = sender as AGauge;
            var g = (GroupBox)ag.Parent;

            var curLed = g.Controls.OfType<LedBulb>().FirstOrDefault(r => r.Tag.Equals(ag.Tag.ToString()));
            var curLbl = g.Controls.OfType<Label>().FirstOrDefault(r => r.Tag.Equals(ag.Tag.ToString()));
            // Only entering a range changes the display; leaving one is ignored, so the LED keeps
            // its color until the value enters another named range.
            if (e.InRange)
            {
                // Ranges are matched by name, not by object identity.
                if (e.Range.Name == KzRange.Name)
                {
                    curLed.Color = Color.Blue;
                    curLbl.Text = "КЗ";
                }
                else if (e.Range.Name == ALERT1.Name || e.Range.Name == ALERT2.Name || e.Range.Name == ALERT3.Name)
                {
                    // The three alert ranges share one color and one text.
                    curLed.Color = Color.Yellow;
                    curLbl.Text = "Тревога/Не норма";
                }
                else if (e.Range.Name == Sensor2Range.Name)
                {
                    curLed.Color = Color.Orange;
                    curLbl.Text = "Датчик 2";
                }
                else if (e.Range.Name == NORM.Name)
                {
                    curLed.Color = Color.Green;
                    curLbl.Text = "Норма";
                }
                else if (e.Range.Name == BREAK.Name)
                {
                    curLed.Color = Color.Red;
                    curLbl.Text = "Обрыв";
                }
            }            
        }

        /// <summary>
        /// Binds monitorLogs to the monitor grid and styles four columns by position, so the
        /// settings follow the order of the columns generated from LogMon's properties; the closing
        /// Clear on the BindingSource empties monitorLogs itself.
        /// </summary>
        private void SetMonitoringHeader()
        {
            bindingSourceMon = new BindingSource();
            bindingSourceMon.DataSource = monitorLogs;
      
            dataGridViewMon.DataSource = bindingSourceMon;
            //Размер первого столбца фиксированный
            dataGridViewMon.Columns[0].Width = 60;
            dataGridViewMon.Columns[0].ReadOnly = true;
            //Размер второго столбца фиксированный
            dataGridViewMon.Columns[1].Width = 150;
            dataGridViewMon.Columns[1].ReadOnly = true;
            dataGridViewMon.Columns[1].SortMode = DataGridViewColumnSortMode.Automatic;
            //Размер третьего столбца фиксированный
            dataGridViewMon.Columns[2].Width = 60;
            dataGridViewMon.Columns[2].ReadOnly = true;
            //Размер четвертого столбца подгоняется под размер грид
            dataGridViewMon.Columns[3].MinimumWidth = 200;
            dataGridViewMon.Columns[3].ReadOnly = true;
            dataGridViewMon.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            bindingSourceMon.Clear();
        }
        /// <summary>
        /// Same as the monitor header but for g_Logs with three columns; the closing Clear empties
        /// g_Logs.
        /// </summary>
        private void SetLogHeader()
        {
            bindingSourceLog = new BindingSource();
            bindingSourceLog.DataSource = g_Logs;

            dataGridViewLog.DataSource = bindingSourceLog;
            //Размер первого столбца фиксированный
            dataGridViewLog.Columns[0].Width = 60;
            dataGridViewLog.Columns[0].ReadOnly = true;
            //Размер второго столбца фиксированный
            dataGridViewLog.Columns[1].Width = 150;
            dataGridViewLog.Columns[1].ReadOnly = true;
            dataGridViewLog.Columns[1].SortMode = DataGridViewColumnSortMode.Automatic;
            //Размер третьего столбца подгоняется под размер грид
            dataGridViewLog.Columns[2].MinimumWidth = 200;
            dataGridViewLog.Columns[2].ReadOnly = true;
            dataGridViewLog.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            bindingSourceLog.Clear();
        }

        /// <summary>
        /// Binds g_Keys to the key grid; unlike the two log headers it does not clear the list, so
        /// any keys already held stay visible.
        /// </summary>
        private void SetKeyHeader()
        {
            bindingSource = new BindingSource();
            bindingSource.DataSource = g_Keys;

            dGVKeys.DataSource = bindingSource;
            //Размер первого столбца фиксированный
            dGVKeys.Columns[0].Width = 200;
            dGVKeys.Columns[0].ReadOnly = true;
            
            //Размер второго столбца подгоняется под размер грид
            dGVKeys.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dGVKeys.Columns[1].MinimumWidth = 300;
            dGVKeys.Columns[1].ReadOnly = true;
            //Размер третьего столбца фиксированный
            dGVKeys.Columns[2].MinimumWidth = 20;
            dGVKeys.Columns[2].Width = 90;
            dGVKeys.Columns[2].ReadOnly = true;
            dGVKeys.Columns[2].Resizable = DataGridViewTriState.True;
            dGVKeys.Columns[2].SortMode = DataGridViewColumnSortMode.Automatic;
        }

        private void frmConfigurator_Load(object sender, EventArgs e)
        {

            treeView1.ExpandAll();


            // The tab control only holds the pages at design time; their panels are moved out
            // below and shown one at a time in its place.
            tabMenu.Visible = false;

            foreach (TabPage pg in tabMenu.TabPages)
            {
                // Each page must have its panel as its first control.
                Panel p = pg.Controls[0] as Panel;      //получаем панель, которая находится на вкладке
                Panels.Add(p);                          //и помещаем ее в список
                //Устанавливаем пункты панели в соответствии с её координатами
                p.Parent = tabMenu.Parent;
                p.Location = tabMenu.Location;
                p.Visible = false;                      //делаем невидимой
            }
            DisplayPanel(1);
           
            groupBoxShl1.GroupBoxInit();
            groupBoxShl2.GroupBoxInit();
            groupBoxShl3.GroupBoxInit();

            // Saved size and parameters are restored before the grids are bound and before
            // NetWake's timer starts.
            RestoreFormSetting();  // Восстановить размер формы
            RestoreFormParametrs();      //Восстановить параметры

            // One item for each serial port present at load time, each wired to Net.ComChange;
            // ports added later appear only after the form is loaded again.
            System.Windows.Forms.ToolStripMenuItem mnuItem = new System.Windows.Forms.ToolStripMenuItem("&Порты");

            Console.WriteLine("Доступные порты");
            foreach (string s in System.IO.Ports.SerialPort.GetPortNames())
            {
                Console.WriteLine("   {0}", s);
                mnuItem.DropDownItems.Add(s, null, Net.ComChange);
            }

            // Index 1 places the port menu right after the first item of the menu strip.
            menuStrip1.Items.Insert(1, mnuItem);

          
            // The grids are bound, and the log and monitor lists emptied, before Net.TimerStart
            // runs.
            SetKeyHeader();
            SetLogHeader();
            SetMonitoringHeader();

            Net.TimerStart();

            ExcelKeyFileOpen();
            
        }

        /// <summary>
        /// Counterpart of RestoreFormSetting in load; it runs on every close, whatever the close
        /// reason.
        /// </summary>
        private void frmConfigurator_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveFormSetting();
        }
        /// <summary>
        /// Takes raw ADC values at indices 0 to 2 and scales each by 1/100 for its gauge, so 4700
        /// puts the needle at 47 while the label handler, dividing by 1000, shows 4.70k.
        /// </summary>
        void GetAdc(UInt16[] adc)
        {
            aGauge0.Value = adc[0] / 100f;
            aGauge1.Value = adc[1] / 100f;
            aGauge2.Value = adc[2] / 100f;
            // Pending window messages are processed, so the new gauge values get a chance to take
            // effect before the next reading.
            DoEvents();
        }

        /// <summary>
        /// Snaps the lock time down to a multiple of smallChangeValue when the bar lands off that
        /// grid, then shows the snapped time in seconds.
        /// </summary>
        private void trackBarTimeWork_ValueChanged(object sender, EventArgs e)
        {
            if (blockRecursion)
                return;

            trackValue = trackBarTimeWork.Value;
            // Если ближайшее значение не подходит,
            // назначаем ближайшее удовлетворяющее условию через большее значение.
            if ((trackValue % smallChangeValue) != 0)
            {
                // Integer division truncates, so with step 10 a value of 57 becomes 50 and the
                // label reads 5.0 seconds; Minimum is itself a multiple of the step, so snapping
                // down never leaves the bar's range.
                trackValue = (trackValue / smallChangeValue) * smallChangeValue;
                blockRecursion = true;
                trackBarTimeWork.Value = trackValue;
                float f = trackBarTimeWork.Value / 10.0f;
                lblTimeWork.Text = string.Format("Время работы {0:#,##0.0;(#,##0.0);Zero} сек.", f);
                blockRecursion = false;
            }
        }

        /// <summary>
        /// Bar units are tenths of a second, so 25 shows as 2.5; the format prints negatives in
        /// parentheses and zero as the word Zero.
        /// </summary>
        private void trackBarTimeWork_Scroll(object sender, EventArgs e)
        {
            
            TrackBar t = sender as TrackBar;
            float f = t.Value / 10.0f;
            lblTimeWork.Text = string.Format("Время работы {0:#,##0.0;(#,##0.0);Zero} сек.", f);
        }

        /// <summary>
        /// Lets through only digits and backspace (character code 8), and refuses any digit that
        /// would push the address above 255.
        /// </summary>
        private void tbAddress_KeyPress(object sender, KeyPressEventArgs e)
        {
            char c = e.KeyChar;
            UInt32 adr = 0;
            if (!Char.IsDigit(c) && ((byte)c != 8))
            {
                e.Handled = true;
                return;
            }
            if ((byte)c != 8)
            {
                TextBox t = sender as TextBox;
                // The candidate is the current text with the new digit appended, as if typed at
                // the end: text 25 plus 5 gives 255 and is kept, while plus 6 gives 256 and is
                // refused; empty text parses as 0.
                UInt32.TryParse(t.Text, out adr);
                adr = adr * 10 + (UInt32)Char.GetNumericValue(c);
                if (adr > 255)
                {
                    e.Handled = true;
                    return;
                }
                // Each accepted digit updates GSetup and frmControl.adr at once; backspace passes
                // through without updating them.
                GSetup.DeviceAdr = adr.ToString();
                frmControl.adr = byte.Parse(GSetup.DeviceAdr);
            }
        }

        /// <summary>
        /// Both radio buttons of the pair raise CheckedChanged, and only the newly checked one gets
        /// past the check below. Tag 0 selects 0.1 to 5.0 seconds in 0.1 s steps; any other tag
        /// selects 1.0 to 60.0 seconds in 1 s steps.
        /// </summary>
        private void radioBtnZamok_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            int r = int.Parse((string)rb.Tag);
            if (!rb.Checked)
                return;
            if (r == 0)
            {
                // The step is set before Value is assigned, so the ValueChanged raised by that
                // assignment already checks against the new step.
                smallChangeValue = 1;
                // The chained assignment runs right to left: Minimum first, then trackValue, then
                // Value; Maximum is set afterwards.
                trackBarTimeWork.Value = trackValue = trackBarTimeWork.Minimum =  1;
                trackBarTimeWork.Maximum = 50;
            }
            else
            {
                smallChangeValue = 10;
                trackBarTimeWork.Value = trackValue = trackBarTimeWork.Minimum = 10;
                trackBarTimeWork.Maximum = 600;
            }
            float f = trackBarTimeWork.Value / 10.0f;
            lblTimeWork.Text = string.Format("Время работы {0:#,##0.0;(#,##0.0);Zero} сек.", f);
        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            AboutBox f = new AboutBox();
            f.ShowDialog();
        }

        /// <summary>
        /// Asks the device for its address with command 0x0a, address argument 0 and no payload; a
        /// negative result is treated as no reply.
        /// </summary>
        private void btnAdrGet_Click(object sender, EventArgs e)
        {
            byte[] data;
            byte[] datasend = null;
            int r = Net.Protocol.TxRxFrame(0, 0x0a, ref datasend, out data, 200);
            if (r < 0)
            {
                System.Windows.Forms.MessageBox.Show(this, "Не отвечает.\n-Проверьте настройки порта" +
                    ".\n-Проверьте соединение по 485-ому", "Получение адреса.");
                return;
            }
            
            // The first reply byte is taken as the address and written to the text box, GSetup and
            // frmControl.adr together, just as typing one does.
            GSetup.DeviceAdr = tbAddress.Text  = data[0].ToString();
            frmControl.adr = byte.Parse(GSetup.DeviceAdr);
            System.Windows.Forms.MessageBox.Show(this, "Адрес прочитан.", "Чтение адреса.");
        }
    }
}
