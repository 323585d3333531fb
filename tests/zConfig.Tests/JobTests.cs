/*
 * End-to-end tests that start frmConfig through App against a device process on a pseudo-terminal.
 * They drive private controls by reflection, send console lines to the device and check grids,
 * labels and the device log. Each instance switches TZ to a zone far from UTC and restores it in
 * Dispose, clearing TimeZoneInfo's cache both times so DateTime.Now follows the change. Tests that
 * touch Properties.Settings put the old values back and save them, because frmConfig keeps them
 * between runs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace zConfig.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Seven-byte keys in the dashed form lblKey shows, so grid rows compare against these
        /// strings directly.
        /// </summary>
        const string K1 = "01-02-03-04-05-06-07", K2 = "A1-B2-C3-D4-E5-F6-07", K3 = "10-20-30-40-50-60-70";
        static readonly Properties.Settings S = Properties.Settings.Default;
        /// <summary>
        /// May be null; SetEnvironmentVariable with null removes TZ again in Dispose.
        /// </summary>
        readonly string tz = Environment.GetEnvironmentVariable("TZ");

        // a zone far from UTC, so that local times differ from UTC
        public JobTests()
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Vladivostok");
            // Without this, TimeZoneInfo.Local keeps the zone read before TZ changed.
            TimeZoneInfo.ClearCachedData();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }

        static void AddKey(App app, string key, string name, bool blk = false)
        {
            // Adds straight to the grid's binding source, bypassing the key page.
            app.Get<BindingSource>("bindingSource").Add(new W1Key { id = app.Form.KeyConvertToUInt64(key), name = name, blk = blk });
        }

        /// <summary>Rows as the user reads them; a date column must read local now and gives way to the row colour.</summary>
        static string[] Rows(DataGridView g, int date = -1)
        {
            // Skips the new-row placeholder and joins formatted cells with "|". The date column is
            // checked by Now and dropped, and the row colour is appended. For example, cells "1",
            // date, "126" and a text with SkyBlue give "1|126|text|SkyBlue".
            return g.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>()
                .Where(c => c.ColumnIndex != date || Now(c.FormattedValue)).Select(c => c.FormattedValue))
                + (date < 0 ? "" : "|" + r.DefaultCellStyle.BackColor.Name)).ToArray();
        }

        static bool Now(object text)
        {
            // The grid must use this exact format, three spaces included, or ParseExact throws and
            // the test fails.
            var t = DateTime.ParseExact((string)text, "dd/MM/yy   HH:mm:ss", CultureInfo.InvariantCulture);
            // Allows 5 s ahead and 2 min behind; a time shown in UTC would be hours off in this
            // zone and fail.
            Assert.InRange((DateTime.Now - t).TotalSeconds, -5, 120);
            // False drops the column from the row string once it has been checked.
            return false;
        }

        [Fact]
        public void Start_ShowsFirstPageAndPorts()
        {
            // Removing every settings file next to the executable makes the program start without
            // one.
            string dir = Path.GetDirectoryName(typeof(frmConfig).Assembly.Location), old = S.strSettingFileName, file;
            int width = S.FormWidth;
            foreach (string f in Directory.GetFiles(dir, "*settings.xml"))
                File.Delete(f);
            // Points at a file that does not exist; the asserts below show the program then writes
            // defaults next to its executable and stores that path back.
            S.strSettingFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // Checked at start-up; the 720 set below must be saved when the form closes.
            S.FormWidth = 777;
            using (var app = new App())
            {
                Assert.True(app.Get<Panel>("panel1").Visible);
                var ports = (ToolStripMenuItem)app.Get<MenuStrip>("menuStrip1").Items[1];
                Assert.Equal("&Порты", ports.Text);
                // The Ports menu lists exactly the system's serial ports, in the same order.
                Assert.Equal(SerialPort.GetPortNames(), ports.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                file = S.strSettingFileName;
                Assert.Equal(dir, Path.GetDirectoryName(file));
                Assert.Equal("1", TGSetup.ReadXml(file).DeviceAdr);
                Assert.Equal(777, app.Form.Width);
                app.Form.Width = 720;
            }
            Assert.Equal(720, S.FormWidth);
            File.Delete(file);
            S.strSettingFileName = old;
            S.FormWidth = width;
            // Saves the restored values so later runs start from them.
            S.Save();
        }

        [Fact]
        public void Connect_ShowsPortAndVersion()
        {
            using (var app = new App())
            {
                Assert.Equal(app.Dev.Port, app.Get<ToolStripStatusLabel>("toolStripStatusLblCom").Text);
                // Firmware version taken from the device's reply.
                Assert.Equal("1.0.3", app.Get<ToolStripStatusLabel>("toolStripStatusLblVFW").Text);

                // stopped while the version request succeeds: polling does not start again
                var net = app.Get<NetWake>("Net");
                // Mimics a stop while the version request is in flight. After the first pump
                // settles, the log must not grow for 1.5 s, which shows that polling stays off.
                net.eCom = eComSta.GetVer;
                net.TimerStop();
                App.Pump(300);
                int seen = app.Dev.Log.Length;
                App.Pump(1500);
                Assert.Equal(seen, app.Dev.Log.Length);
            }
            // a version reply without its fourth byte is no version
            using (var app = new App(options: "--version-bytes 3", status: "Адрес не отвечает."))
            {
                App.Until(() => app.Dev.Log.Contains("-> [03 00 01]"));
                App.Pump(300);
                Assert.Equal("---", app.Get<ToolStripStatusLabel>("toolStripStatusLblVFW").Text);
            }
        }

        [Fact]
        public void ChoosePort_SavesAndReopens()
        {
            // saved from an earlier run: a port without a device
            using (var app = new App("/dev/ttyUSB0", Path.Combine(Path.GetTempPath(), "zc-none")))
            {
                var ports = ((ToolStripMenuItem)app.Get<MenuStrip>("menuStrip1").Items[1]).DropDownItems;
                var com = app.Get<ToolStripStatusLabel>("toolStripStatusLblCom");
                App.Pump(1500);
                Assert.Equal("Открытие порта...", app.Status);
                ports.Cast<ToolStripItem>().Single(i => i.Text == "/dev/ttyUSB0").PerformClick();
                App.Until(() => app.Status == "Обмен данными.", 15000);
                // The chosen port is both saved and shown.
                Assert.Equal("/dev/ttyUSB0|/dev/ttyUSB0", S.PortName + "|" + com.Text);
            }
        }

        [Fact]
        public void Monitoring_ShowsEventRows()
        {
            using (var app = new App())
            {
                // K1 is named, so events carrying K1 show the owner; K2 is unknown and reads as a
                // foreign key.
                AddKey(app, K1, "Иванов");
                app.Page(10);
                foreach (string line in new[] { "event 0 " + K1, "key " + K2, "event 37", "event 67 " + K1 })
                    app.Dev.Send(line);
                var g = app.Get<DataGridView>("dataGridViewMon");
                App.Until(() => g.Rows.Count == 4);
                Assert.Equal(new[]
                {
                    "1|126|Проход по карте Иванов|SkyBlue",
                    "2|126|Приложен чужой ключ.|LightCoral",
                    "3|126|Шлейф 3: Короткое замыкание|GhostWhite",
                    "4|126|Перепостановка на охрану картой Иванов|BlueViolet"
                }, Rows(g, 1));
                // Clearing the monitor also empties the grid.
                app.Click("btnMonLogClear");
                Assert.Equal(0, g.Rows.Count);
            }
        }

        [Fact]
        public void LoopStatus_GaugesLampsAndSlider()
        {
            using (var app = new App())
            {
                app.Page(12);
                app.Dev.Send("adc 10 696 900");
                // The array is taken once, so the wait below works only because it is filled in
                // place.
                ushort[] adc = app.Get<NetWake>("Net").adc;
                // Only the third loop exceeds 30000 ohms, so this marks the update as arrived.
                App.Until(() => adc[2] > 30000);
                Func<int, string> gauge = i => app.Get<AGauge>("aGauge" + i).Value + "|" + app.Get<LedBulb>("ledBulb" + i).Color.Name
                    + "|" + app.Get<Label>("lblShl" + i).Text;
                int[] counts = { 10, 696, 900 };
                string[] lamps = { "Blue|КЗ", "Orange|Датчик 2", "Red|Обрыв" };
                for (int i = 0; i < 3; i++)
                {
                    // Expected ohms from a count: v = count * 4.6 / 1024 * 2, R = v * 1800 / (8.5
                    // - v). Count 900 gives v ≈ 8.086 and R ≈ 35151; count 10 gives R ≈ 19; count
                    // 696 gives R ≈ 5010.
                    float v = counts[i] * 4.6f / 1024 * 2, ohm = v * 1800 / (8.5f - v);
                    // Tolerance of 1 ohm covers rounding to ushort.
                    Assert.InRange(adc[i], ohm - 1, ohm + 1);
                    // The gauge shows ohms / 100, so 35151 reads 351.51, with lamp colour and
                    // label by range.
                    Assert.Equal(adc[i] / 100f + "|" + lamps[i], gauge(i));
                    // Kilo-ohms formatted with "n2" in the current culture, e.g. 35.15k.
                    Assert.Equal((adc[i] / 1000f).ToString("n2") + "k", app.Get<AGauge>("aGauge" + i).GaugeLabels[0].Text);
                }
                var slider = app.Get<TrackBar>("trackBar1");
                slider.Value = 20;
                // Setting Value alone does not raise Scroll, so OnScroll is invoked to act as the
                // user's drag.
                typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(slider, new object[] { EventArgs.Empty });
                Assert.Equal("20|Green|Норма", gauge(2));
            }
        }

        [Fact]
        public void LearnKey_AddsOrSelectsRow()
        {
            using (var app = new App())
            {
                app.Page(9);
                var lbl = app.Get<Label>("lblKey");
                var g = app.Get<DataGridView>("dGVKeys");
                app.Dev.Send("key " + K1);
                App.Until(() => lbl.Text == K1);
                app.Get<TextBox>("txtbUser").Text = "Иванов";
                app.Get<CheckBox>("chbUser").Checked = true;
                app.Click("btnKeyAdd");
                Assert.Equal(new[] { K1 + "|Иванов|True" }, Rows(g));
                // A click on row 0 selects K1 first, so the next unknown key must still clear the
                // name and flag.
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(g, new object[] { new DataGridViewCellEventArgs(1, 0) });
                app.Dev.Send("key " + K2);
                App.Until(() => lbl.Text == K2);
                Assert.Equal("|False", app.Get<TextBox>("txtbUser").Text + "|" + app.Get<CheckBox>("chbUser").Checked);
                Assert.Equal(new[] { K1 + "|Иванов|True" }, Rows(g));
                // With no selection left, a known key must select its row again and disable Add
                // instead of adding a duplicate.
                g.ClearSelection();
                app.Dev.Send("key " + K1);
                App.Until(() => g.Rows[0].Selected);
                Assert.False(app.Get<Button>("btnKeyAdd").Enabled);
                Assert.Single(Rows(g));
            }
        }

        [Fact]
        public void EditAndDeleteKey()
        {
            using (var app = new App())
            {
                AddKey(app, K1, "Анна");
                AddKey(app, K2, "Борис");
                app.Page(9);
                var g = app.Get<DataGridView>("dGVKeys");
                // A click on row 1 loads K2 into the key label and the name box.
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(g, new object[] { new DataGridViewCellEventArgs(1, 1) });
                Assert.Equal(K2 + "|Борис", app.Get<Label>("lblKey").Text + "|" + app.Get<TextBox>("txtbUser").Text);
                // Edits to the name box and checkbox are written straight through to the selected
                // row.
                app.Get<TextBox>("txtbUser").Text = "Вера";
                app.Get<CheckBox>("chbUser").Checked = true;
                Assert.Equal(new[] { K1 + "|Анна|False", K2 + "|Вера|True" }, Rows(g));
                // Modal answers the confirmation and returns its text.
                Assert.Equal(new[] { "Record Deleted Successfully!" }, App.Modal(() => app.Click("btnKeyDel")));
                Assert.Equal(new[] { K1 + "|Анна|False" }, Rows(g));
            }
        }

        [Fact]
        public void KeysToAndFromDevice()
        {
            using (var app = new App())
            {
                var bs = app.Get<BindingSource>("bindingSource");
                AddKey(app, K1, "Анна");
                AddKey(app, K3, "Ольга");
                AddKey(app, K2, "Борис", true);
                app.Page(9);
                Assert.Equal(new[] { "Ключи записаны." }, App.Modal(() => app.Click("btnKeyUpLoad")));
                // Removes K3 locally; after the second upload the device reports two saved keys,
                // so an upload replaces the device's list rather than adding to it.
                bs.RemoveAt(1);
                Assert.Equal(new[] { "Ключи записаны." }, App.Modal(() => app.Click("btnKeyUpLoad")));
                App.Until(() => app.Dev.Log.Contains("keys saved: 2"));
                bs.RemoveAt(1);
                // Names are not stored on the device: K1 keeps its name from the local list, and
                // K2, removed locally, comes back unnamed but still blocked.
                Assert.Equal(new[] { "Ключи считаны." }, App.Modal(() => app.Click("btnKeyDownLoad")));
                Assert.Equal(new[] { K1 + "|Анна|False", K2 + "||True" }, Rows(app.Get<DataGridView>("dGVKeys")));
            }
        }

        [Fact]
        public void KeysExcel_ExportImportAndLoadAtStart()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            var keys = new[] { K1 + "|Анна|False", K2 + "|Борис|True" };
            try
            {
                using (var app = new App())
                {
                    AddKey(app, K1, "Анна");
                    AddKey(app, K2, "Борис", true);
                    app.Page(9);
                    // The file name answers the save dialog that the export opens.
                    App.Modal(() => app.Click("btnKeyExportExcel"), file);
                    Assert.True(File.Exists(file));
                    app.Get<BindingSource>("bindingSource").RemoveAt(0);
                    App.Modal(() => app.Click("btnKeyImportExcel"), file);
                    Assert.Equal(keys, Rows(app.Get<DataGridView>("dGVKeys")));
                }
                // A fresh start loads the keys from the last Excel file the settings remember.
                using (var app = new App())
                    Assert.Equal(keys, Rows(app.Get<DataGridView>("dGVKeys")));
            }
            finally
            {
                // Clearing the remembered file keeps later tests from starting with these keys.
                S.strExcelFileName = "";
                S.Save();
                File.Delete(file);
            }
        }

        [Fact]
        public void EventLog_LoadSaveErase()
        {
            using (var app = new App())
            {
                AddKey(app, K1, "Иванов");
                app.Page(11);
                foreach (string line in new[] { "event 67 " + K1, "key " + K2, "event 5" })
                    app.Dev.Send(line);
                // Waits until the device has stored all three records.
                App.Until(() => app.Dev.Log.Contains("log 3)"));
                string progress = "";
                bool done = false;
                // Polls the open forms from another thread and records each progress window title
                // once, in order. Enumeration can throw InvalidOperationException while forms open
                // or close, and such a poll is simply skipped.
                new System.Threading.Thread(() =>
                {
                    while (!done)
                        try
                        {
                            progress = Application.OpenForms.OfType<frmProgress>().Aggregate(progress, (p, f) => p.Contains(f.Text) ? p : p + f.Text + ";");
                        }
                        catch (InvalidOperationException)
                        {
                        }
                }) { IsBackground = true }.Start();
                Assert.Equal(new[] { "Журнал извлечен." }, App.Modal(() => app.Click("btnLogLoad")));
                var g = app.Get<DataGridView>("dataGridViewLog");
                // Log rows are numbered from 0, unlike the monitor.
                Assert.Equal(new[]
                {
                    "0|Перепостановка на охрану картой Иванов|BlueViolet",
                    "1|Приложен чужой ключ.|LightCoral",
                    "2|Шлейф 1: Короткое замыкание|GhostWhite"
                }, Rows(g, 1));
                app.Click("btnLogSave");
                App.Until(() => app.Dev.Log.Contains("log saved (3 records)"));
                Assert.Equal(new[] { "Журнал стерт." }, App.Modal(() => app.Click("btnLogErase")));
                done = true;
                // Load and erase show a progress window; save does not.
                Assert.Equal("Извлечение журнала.;Очистка журнала.;", progress);
                Assert.Equal(0, g.Rows.Count);
                App.Until(() => app.Dev.Log.Contains("log erased"));
                // After erasing, loading again reports an empty log.
                Assert.Equal(new[] { "Журнал пуст." }, App.Modal(() => app.Click("btnLogLoad")));
            }
        }

        [Fact]
        public void About_ShowsProductAndVersion()
        {
            using (var app = new App())
            {
                string text = null;
                // A Windows Forms timer ticks on the UI thread, so it still fires while the About
                // box pumps messages and can read and close it.
                var t = new Timer { Interval = 100 };
                t.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.OfType<AboutBox>().FirstOrDefault();
                    if (f == null) return;
                    text = string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text));
                    f.Close();
                };
                t.Start();
                app.Click("mnuAbout");
                t.Stop();
                Assert.Contains("zConfig", text);
                Assert.Contains("1.0.3", text);
            }
        }

        [Fact]
        public void ProgramFolder_OpensExplorer()
        {
            string dir = Path.GetTempPath() + Guid.NewGuid(), args = dir + "/args", path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(dir);
            // A fake explorer.exe script records its arguments in a file.
            File.WriteAllText(dir + "/explorer.exe", "#!/bin/sh\nprintf '%s' \"$*\" > " + args + "\n");
            Process.Start("chmod", "+x " + dir + "/explorer.exe").WaitForExit();
            try
            {
                // Placed first on PATH so that mnuPath launches the fake script.
                Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
                using (var app = new App())
                {
                    app.Click("mnuPath");
                    App.Until(() => File.Exists(args) && File.ReadAllText(args) != "");
                    Assert.Equal(Application.StartupPath, File.ReadAllText(args));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                // Deletes the fake script and its argument file.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Exit_ClosesAndSavesWindow()
        {
            int width = S.FormWidth;
            using (var app = new App())
            {
                // The width set here must be saved when the menu closes the form.
                app.Form.Width = 710;
                app.Click("mnuExit");
                App.Pump(300);
                Assert.DoesNotContain(app.Form, Application.OpenForms.Cast<Form>());
                Assert.Equal(710, S.FormWidth);
            }
            // Restores and saves the user's width.
            S.FormWidth = width;
            S.Save();
        }
    }
}
