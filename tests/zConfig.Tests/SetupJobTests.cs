/*
 * Tests user jobs end to end in the configurator's window: editing settings pages, saving and
 * opening settings files, writing and reading the device configuration, changing the device
 * address, and updating firmware from a file or the update server. Each test opens an App against
 * a simulated device, drives controls by name, and answers dialogs through App.Modal, which
 * returns the texts of the message boxes shown. Edit sets panels 1-8 to one of two value sets, and
 * State flattens them into a string for before-and-after checks. Several tests restore the
 * settings they changed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace zConfig.Tests
{
    public class SetupJobTests
    {
        /// <summary>
        /// Shared handle to the application settings that several tests change and restore.
        /// </summary>
        static readonly Properties.Settings S = Properties.Settings.Default;

        static string Secs(float f)
        {
            // Builds the lock-time label the app should show: positives with one decimal,
            // negatives in parentheses and zero as the word Zero, so 3.7 gives 3.7 in the current
            // culture's format.
            return string.Format("Время работы {0:#,##0.0;(#,##0.0);Zero} сек.", f);
        }

        /// <summary>Every text, check and slider of panels 1-8, as one string.</summary>
        static string State(App app)
        {
            // Panels is read from the form by name, and only the first 8 take part; two snapshots
            // of the same values give equal strings. Radio buttons and check boxes give Checked,
            // sliders give Value, and everything else gives Text.
            return string.Join("|", app.Get<List<Panel>>("Panels").Take(8).SelectMany(GroupBoxShl.AllControls).Select(c =>
                c is RadioButton ? ((RadioButton)c).Checked.ToString() : c is CheckBox ? ((CheckBox)c).Checked.ToString()
                : c is TrackBar ? ((TrackBar)c).Value.ToString() : c.Text));
        }

        /// <summary>Sets the controls of panels 1-8 to one of two different sets of values.</summary>
        static void Edit(App app, int v)
        {
            app.Get<TextBox>("tbNameDevice").Text = "Склад " + v;
            app.Get<TextBox>("tbPasswd").Text = "pw" + v;
            // The two value sets are opposite for every check box and radio group listed, so a
            // control that is not saved or restored changes the snapshot.
            foreach (string c in new[] { "chboxCheckLine", "chboxAutoRestoreAfterReset", "checkBox2" })
                app.Get<CheckBox>(c).Checked = v == 1;
            foreach (string r in v == 1 ? new[] { "rbPowerUp2", "radioButton3", "radioButton53", "radioButton39", "radioButton92", "radioButton32" }
                : new[] { "rbPowerUp1", "radioButton2", "radioButton27", "radioButton37", "radioButton90", "radioButton31" })
                app.Get<RadioButton>(r).Checked = true;
            var tb = app.Get<TrackBar>("trackBarTimeWork");
            // 300 lies on a step of 10 inside 10-600, and 20 lies inside 1-50, the ranges set by
            // radioButton32 and radioButton31 just above.
            tb.Value = v == 1 ? 300 : 20;
            // Setting Value raises no Scroll event, so Scroll raises it by hand to run the app's
            // slider handler as a drag would.
            Scroll(tb);
        }

        static void Scroll(TrackBar tb)
        {
            // OnScroll is protected, so it is reached through reflection.
            typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tb, new object[] { EventArgs.Empty });
        }

        /// <summary>Keys typed into a text box: KeyPress, then the text changes unless handled.</summary>
        static void Type(TextBox tb, string keys)
        {
            foreach (char c in keys)
            {
                // Raises KeyPress the way the app's handlers see it; a handler that sets Handled
                // refuses the key and the text stays. Otherwise backspace removes the last
                // character and any other key is appended.
                var e = new KeyPressEventArgs(c);
                typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tb, new object[] { e });
                if (!e.Handled)
                    tb.Text = c == '\b' ? tb.Text.Substring(0, tb.Text.Length - 1) : tb.Text + c;
            }
        }

        [Fact]
        public void EditSettings_ModePagesAndLockTime()
        {
            using (var app = new App())
            {
                // Each row gives the page number, the radio button to click, the panel that must
                // then show and the panel that must hide.
                foreach (var l in new[] { new[] { "2", "radioButton3", "panel29", "panel27" }, new[] { "3", "radioButton12", "panel17", "panel11" },
                    new[] { "4", "radioButton66", "panel25", "panel24" } })
                {
                    app.Page(int.Parse(l[0]));
                    app.Get<RadioButton>(l[1]).PerformClick();
                    Assert.True(app.Get<Panel>(l[2]).Visible);
                    Assert.False(app.Get<Panel>(l[3]).Visible);
                }
                app.Page(8);
                var tb = app.Get<TrackBar>("trackBarTimeWork");
                var lbl = app.Get<Label>("lblTimeWork");
                app.Get<RadioButton>("radioButton32").PerformClick();
                // radioButton32 sets the slider to 10-600 starting at 10, shown as 1.0 s.
                // radioButton31 sets 1-50 starting at 1, shown as 0.1 s. In both cases the label
                // is Value divided by 10 seconds.
                Assert.Equal(new[] { 10, 600, 10 }, new[] { tb.Minimum, tb.Maximum, tb.Value });
                Assert.Equal(Secs(1f), lbl.Text);
                app.Get<RadioButton>("radioButton31").PerformClick();
                Assert.Equal(new[] { 1, 50, 1 }, new[] { tb.Minimum, tb.Maximum, tb.Value });
                Assert.Equal(Secs(0.1f), lbl.Text);
                // 37 is kept and shown as 3.7 s once the Scroll handler runs.
                tb.Value = 37;
                Scroll(tb);
                Assert.Equal(37, tb.Value);
                Assert.Equal(Secs(3.7f), lbl.Text);
            }
        }

        [Fact]
        public void SettingsFile_SaveAsAndOpenRestoreControls()
        {
            // The last settings file name is a saved setting, so it is put back and saved after
            // the test.
            string old = S.strSettingFileName;
            string file = Path.Combine(Path.GetTempPath(), "zcset" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml");
            try
            {
                using (var app = new App())
                {
                    Edit(app, 1);
                    string saved = State(app);
                    // The file path passed to App.Modal answers the save dialog; the only message
                    // expected is the save confirmation.
                    Assert.Equal(new[] { "Файл сохранен." }, App.Modal(() => app.Click("mnuSaveAs"), file));
                    Assert.True(File.Exists(file), "settings file written where the save dialog chose");
                    Edit(app, 2);
                    // Edit 2 must change the snapshot, or the restore check below would pass
                    // without reading the file.
                    Assert.NotEqual(saved, State(app));
                    // Opening the same file shows no message box and must bring back exactly the
                    // saved snapshot.
                    Assert.Empty(App.Modal(() => app.Click("toolStripBtnOpen"), file));
                    Assert.Equal(saved, State(app));
                }
            }
            finally
            {
                File.Delete(file);
                // Also deletes any file of that name in the working directory.
                File.Delete(Path.GetFileName(file));
                S.strSettingFileName = old;
                S.Save();
            }
        }

        [Fact]
        public void DeviceConfig_WriteThenReadRestoresControls()
        {
            using (var app = new App())
            {
                Edit(app, 1);
                string written = State(app);
                // The toolbar write sends command 19 to the simulated device. The menu download
                // then reads it back with command 18, and the controls must return to the written
                // values after Edit 2 changed them.
                Assert.Equal(new[] { "Конфигурация записана в устройство." }, App.Modal(() => app.Click("toolStripBtnWriteFlash")));
                Assert.Contains("cmd 19", app.Dev.Log);
                Edit(app, 2);
                Assert.Equal(new[] { "Конфигурация извлечена из устройства." }, App.Modal(() => app.Click("mnuDownLoad")));
                Assert.Contains("cmd 18", app.Dev.Log);
                Assert.Equal(written, State(app));
                // A second pass uses the other pair, menu upload then toolbar read, with the value
                // sets swapped so it cannot pass on stale state.
                Edit(app, 2);
                written = State(app);
                Assert.Equal(new[] { "Конфигурация записана в устройство." }, App.Modal(() => app.Click("mnuUpLoad")));
                Edit(app, 1);
                App.Modal(() => app.Click("toolStripBtnReadFlash"));
                Assert.Equal(written, State(app));
            }
        }

        [Fact]
        public void DeviceAddress_GetSetAndTalkToTypedAddress()
        {
            using (var app = new App())
            {
                var tb = app.Get<TextBox>("tbAddress");
                // Backspace then 9 leaves 9 in a box that held one character. Nothing answers
                // address 9, so the status turns to the no-answer text.
                Type(tb, "\b9");
                Assert.Equal("9", tb.Text);
                App.Until(() => app.Status == "Адрес не отвечает.");
                // btnAdrGet reads the device's address, 1, into the box, and the status goes back
                // to data exchange.
                Assert.Equal(new[] { "Адрес прочитан." }, App.Modal(() => app.Click("btnAdrGet")));
                Assert.Equal("1", tb.Text);
                App.Until(() => app.Status == "Обмен данными.");
                Type(tb, "\b25");
                Assert.Equal("25", tb.Text);
                // btnAdrSet stores 25 in the device. Afterwards polling goes to address 25 with
                // command 2, and 1.5 s later the status still shows data exchange.
                Assert.Equal(new[] { "Адрес сохранен." }, App.Modal(() => app.Click("btnAdrSet")));
                Assert.Contains("address set to 25", app.Dev.Log);
                App.Until(() => app.Dev.Log.Contains("cmd  2 adr 25"));
                App.Pump(1500);
                Assert.Equal("Обмен данными.", app.Status);
            }
        }

        [Fact]
        public void FirmwareUpdate_FromChosenFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zcfw" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string file = Path.Combine(dir, "z5rs_up_1_0_4.enc");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Device.Root, "stubs/ftp/z5rs/z5rs_up_1_0_4.enc"), file);
            try
            {
                using (var app = new App())
                {
                    app.Page(13);
                    // The file path answers the open dialog; the label shows only the file name.
                    App.Modal(() => app.Click("btnFirmwareOpenFile"), file);
                    Assert.Equal("z5rs_up_1_0_4.enc", app.Get<Label>("lblFileFirmware").Text);
                    var bar = app.Get<ProgressBar>("progBarUpdate");
                    int seen = 0;
                    // A Forms timer ticks on the UI thread while App.Modal pumps messages, so it
                    // samples the progress bar during the update and keeps the highest value seen.
                    var t = new Timer { Interval = 20 };
                    t.Tick += (s, e) => seen = Math.Max(seen, bar.Value);
                    t.Start();
                    Assert.Equal(new[] { "Обновление завершено." }, App.Modal(() => app.Click("btnUpdate")));
                    t.Stop();
                    Assert.True(seen > 0, "progress bar moved");
                    // A second update through the menu item must end the same way.
                    Assert.Equal(new[] { "Обновление завершено." }, App.Modal(() => app.Click("mnuUpdate")));
                    // The device logs received and announced sizes for each image. Two lines, one
                    // per update, each with equal numbers, show that both images arrived whole.
                    var m = Regex.Matches(app.Dev.Log, @"image (\d+) bytes received \(announced (\d+)\)");
                    Assert.Equal(2, m.Count);
                    Assert.All(m.Cast<Match>(), x => Assert.Equal(x.Groups[2].Value, x.Groups[1].Value));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
                S.strFirmwareFileName = "z5rs_up_1_0_3.enc";
                S.Save();
            }
        }

        [Fact]
        public void SearchUpdates_DownloadsNewerThenSaysLatest()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zcup" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // A copy of 1.0.4 is later placed in the working directory; its full path is kept so
            // finally can delete it.
            string local = Path.GetFullPath("z5rs_up_1_0_4.enc");
            Directory.CreateDirectory(dir);
            try
            {
                using (var app = new App())
                {
                    // Pointing the firmware file name into an empty temp directory makes 1.0.3 the
                    // current version and sends the download there.
                    S.strFirmwareFileName = Path.Combine(dir, "z5rs_up_1_0_3.enc");
                    // DialogResult.No answers the single message box, which names the newer file;
                    // the file and version.txt must then appear in the temp directory.
                    var texts = App.Modal(() => app.Click("mnuUpdateSearsh"), DialogResult.No);
                    Assert.Single(texts);
                    Assert.Contains("z5rs_up_1_0_4.enc", texts[0]);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Device.Root, "stubs/ftp/z5rs/z5rs_up_1_0_4.enc")),
                        File.ReadAllBytes(Path.Combine(dir, "z5rs_up_1_0_4.enc")));
                    Assert.True(File.Exists(Path.Combine(dir, "version.txt")));
                    // With 1.0.4 also present in the working directory, the update check on page
                    // 13 reports that the latest version is loaded.
                    File.Copy(Path.Combine(dir, "z5rs_up_1_0_4.enc"), local);
                    app.Page(13);
                    Assert.Equal(new[] { "У вас загружена последняя версия." }, App.Modal(() => app.Click("btnGetUpdate")));
                }
            }
            finally
            {
                File.Delete(local);
                Directory.Delete(dir, true);
                S.strFirmwareFileName = "z5rs_up_1_0_3.enc";
                // LastVersion is reset to 0 and saved, so the update search starts the same way in
                // later runs.
                S.LastVersion = 0;
                S.Save();
            }
        }
    }
}
