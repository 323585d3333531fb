/*
 * Tests separate rules of the configurator: the WAKE link to a simulated controller, the CRC-32,
 * event code texts, the address box, the lock-time slider, settings serialization, key records,
 * firmware file checks and the FTP version lookup. Tests that need the UI build an App and read
 * its controls by name. Protocol and key tests work on the classes directly, reaching private
 * members such as Do_Crc8, rx_pool and WndProc through reflection. Tests that change the firmware
 * file name in Properties.Settings.Default put it back in finally blocks, so later tests start
 * from the same setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace zConfig.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Binding flags for the private instance methods invoked through reflection below.
        /// </summary>
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;

        // A WAKE frame as the controller sends it: FEND, [ADDR|0x80], CMD, N, DATA, CRC (Do_Crc8), stuffed.
        static byte[] Frame(TWake w, byte adr, byte cmd, byte[] data)
        {
            MethodInfo crc8 = typeof(TWake).GetMethod("Do_Crc8", Priv);
            var raw = new List<byte>();
            // Address 0 means no address byte, so the frame goes straight from FEND to CMD.
            if (adr != 0)
                raw.Add(adr);
            raw.Add(cmd);
            raw.Add((byte)data.Length);
            raw.AddRange(data);
            // The CRC runs over a leading FEND and the unstuffed bytes, seeded with 0xDE, calling
            // Do_Crc8(byte, crc) once per byte. It is taken before the address gets its 0x80 bit,
            // so for address 2 the CRC covers 2 while the frame carries 0x82.
            byte crc = new byte[] { 0xC0 }.Concat(raw).Aggregate((byte)0xDE, (c, b) => (byte)crc8.Invoke(w, new object[] { b, c }));
            raw.Add(crc);
            if (adr != 0)
                raw[0] |= 0x80;
            // Only the body is stuffed: 0xC0 becomes DB DC and 0xDB becomes DB DD, so the leading
            // FEND is the only bare 0xC0 left. A CRC byte of 0xC0 or 0xDB is stuffed too.
            return new byte[] { 0xC0 }.Concat(raw.SelectMany(b => b == 0xC0 ? new byte[] { 0xDB, 0xDC }
                : b == 0xDB ? new byte[] { 0xDB, 0xDD } : new[] { b })).ToArray();
        }

        [Fact]
        public void Wake_StuffingForeignReplyAndTimeout()
        {
            // PortName is pointed at the simulated device's port before the TWake is created.
            using (var dev = new Device())
            {
                Properties.Settings.Default.PortName = dev.Port;
                var w = new TWake();
                try
                {
                    // The payload holds both bytes that need stuffing and also the stuffed forms
                    // DB DC and DB DD as plain data, so a wrong escape or unescape step changes
                    // what comes back.
                    byte[] data = { 0xC0, 0xDB, 0xDC, 0xDD, 0xDB, 0xC0, 0x00, 0xFF }, none = null, rx;
                    // Command 19 writes the payload and returns 0; command 18 reads it back and
                    // returns the number of bytes received, 8 here.
                    Assert.Equal(0, w.TxRxFrame(1, 19, ref data, out rx, 1000));
                    Assert.Equal(data.Length, w.TxRxFrame(1, 18, ref none, out rx, 1000));
                    Assert.Equal(data, rx);

                    // the last request went to address 1: a reply from address 2 is dropped, 1 and 0 are taken
                    MethodInfo pool = typeof(TWake).GetMethod("rx_pool", Priv);
                    // Feeds a frame one byte at a time. ToList makes every byte reach rx_pool
                    // before Any looks, since Any alone would stop at the first true and leave the
                    // rest of the frame unfed.
                    Func<byte[], bool> feed = f => f.Select(b => (bool)pool.Invoke(w, new object[] { b })).ToList().Any(r => r);
                    byte[] reply = { 1, 2, 3 };
                    Assert.False(feed(Frame(w, 2, 18, reply)));
                    Assert.True(feed(Frame(w, 1, 18, reply)));
                    Assert.True(feed(Frame(w, 0, 18, reply)));

                    // Nothing answers address 9, so the call waits out its 300 ms and returns -1.
                    Assert.Equal(-1, w.TxRxFrame(9, 18, ref none, out rx, 300));

                    // the reply to a request that timed out is not taken for the next request's
                    Assert.Equal(-1, w.TxRxFrame(1, 4, ref none, out rx, 0));
                    System.Threading.Thread.Sleep(300);
                    Assert.Equal(data.Length, w.TxRxFrame(1, 18, ref none, out rx, 1000));
                }
                finally
                {
                    // Disposed in finally, so the TWake is closed even when an assertion throws,
                    // before the using block disposes the Device.
                    w.Dispose();
                }
            }
        }

        [Fact]
        public void Crc32_CheckVector()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII string 123456789,
            // reached here with a starting value of 0.
            Assert.Equal(0xCBF43926u, new Crc().calc(0, check, check.Length));
        }

        [Fact]
        public void EventCodeRanges()
        {
            // Codes 0-3 are card events, and codes 4-67 are four loops of 16 codes each: code = 4
            // + 16*(loop-1) + index. So 19 is loop 1 index 15, 20 starts loop 2, 41 is loop 3
            // index 5 and 66 is loop 4 index 14. Code 67 is one more card event, and 68 up to 255
            // all give the fallback text.
            var ev = new evnt_t();
            Assert.Equal("Проход по карте ", ev.getEvnt(0).str);
            Assert.Equal("Снятие с охраны картой ", ev.getEvnt(3).str);
            Assert.Equal("Шлейф 1: Обрыв", ev.getEvnt(4).str);
            Assert.Equal("Шлейф 1: Tmp4", ev.getEvnt(19).str);
            Assert.Equal("Шлейф 2: Обрыв", ev.getEvnt(20).str);
            Assert.Equal("Шлейф 3: Тампер", ev.getEvnt(4 + 16 * 2 + 5).str);
            Assert.Equal("Шлейф 4: Tmp3", ev.getEvnt(66).str);
            Assert.Equal("Перепостановка на охрану картой ", ev.getEvnt(67).str);
            Assert.Equal("Event > 67", ev.getEvnt(68).str);
            Assert.Equal("Event > 67", ev.getEvnt(255).str);
        }

        [Fact]
        public void AddressBox_DigitsUpTo255()
        {
            using (var app = new App())
            {
                var tb = app.Get<TextBox>("tbAddress");
                MethodInfo wndProc = typeof(TextBox).GetMethod("WndProc", Priv);
                Func<string, char, string> type = (text, c) =>
                {
                    tb.Text = text;
                    tb.Select(text.Length, 0);
                    // Each character goes to the control's WndProc as WM_CHAR (0x0102) with the
                    // caret at the end, the path a real keystroke takes, so the box's own key
                    // filtering decides whether the text changes.
                    wndProc.Invoke(tb, new object[] { Message.Create(tb.Handle, 0x0102, (IntPtr)c, IntPtr.Zero) });
                    return tb.Text;
                };
                string adr = app.Form.GSetup.DeviceAdr;
                // A letter is dropped. Typing 6 after 25 would make 256, so the text stays 25 and
                // DeviceAdr keeps its earlier value.
                Assert.Equal("1", type("1", 'a'));
                Assert.Equal("25", type("25", '6'));
                Assert.Equal(adr, app.Form.GSetup.DeviceAdr);
                // 255 is accepted and copied into GSetup.DeviceAdr.
                Assert.Equal("255", type("25", '5'));
                Assert.Equal("255", app.Form.GSetup.DeviceAdr);
                Assert.Equal("25", type("2", '5'));
                Assert.Equal("25", app.Form.GSetup.DeviceAdr);
                // The new address also reaches frmControl, whose requests now go to 25. The
                // simulated device logs them as not meant for it, and App.Until waits for that
                // line.
                Assert.Equal(25, app.Get<FrmControl>("frmControl").adr);
                App.Until(() => app.Dev.Log.Contains("for address 25: not mine"));
            }
        }

        [Fact]
        public void LockSlider_SnapsToStepOfType()
        {
            using (var app = new App())
            {
                // Page 8 holds the lock settings.
                app.Page(8);
                var bar = app.Get<TrackBar>("trackBarTimeWork");
                app.Get<RadioButton>("radioButton32").PerformClick();
                // With this lock type the slider starts at 10 and moves in steps of 10. So 57
                // snaps down to 50, shown as 5.0 s because the label counts tenths of a second,
                // while 120 is already on a step and stays.
                Assert.Equal(10, bar.Value);
                bar.Value = 57;
                Assert.Equal(50, bar.Value);
                // ToString("0.0") gives the current culture's decimal mark, so the expected text
                // matches on any locale.
                Assert.Equal("Время работы " + 5.0.ToString("0.0") + " сек.", app.Get<Label>("lblTimeWork").Text);
                bar.Value = 120;
                Assert.Equal(120, bar.Value);
                app.Get<RadioButton>("radioButton31").PerformClick();
                // Under the other lock type the step is 1, so 37 is kept.
                bar.Value = 37;
                Assert.Equal(37, bar.Value);
            }
        }

        /// <summary>
        /// Joins every public field of TGSetup into one string, so two setups compare with a single
        /// Assert.Equal. Uint arrays are joined element by element because their own ToString gives
        /// only the type name.
        /// </summary>
        static string Fields(TGSetup s)
        {
            return string.Join("|", typeof(TGSetup).GetFields().Select(f => f.GetValue(s))
                .Select(v => v is uint[] ? string.Join(",", (uint[])v) : v.ToString()));
        }

        [Fact]
        public void Setup_XmlAndBinaryRoundTrip()
        {
            // Fields are filled with distinctive values, and shl mixes small and wide numbers, so
            // a lost or swapped field shows in the comparison.
            var s = new TGSetup
            {
                DeviceName = "Склад 7", DeviceAdr = "25", Passwd = "pass123", RestoreAfterReset = true,
                CheckLine = true, ActionAfterPowerUp = true, shl = new uint[] { 0x11, 0x2203, 0x30000 },
                Siren = 5, Zum = 6, Out = 7, ZamokType = 1, ZamokTime = 550
            };
            string file = Path.GetTempFileName();
            try
            {
                // First round trip: XML written to a temp file and read back.
                TGSetup.WriteXml(file, s);
                Assert.Equal(Fields(s), Fields(TGSetup.ReadXml(file)));
            }
            finally
            {
                File.Delete(file);
            }
            // Second round trip: the fixed-size binary image. TypeSize must be positive and at
            // most 150 bytes, and ReadStruct fills back from null through its ref parameter.
            int size = SerrializedStruct<TGSetup>.TypeSize();
            Assert.InRange(size, 1, 150);
            var buf = new byte[size];
            TGSetup.SaveStruct(ref buf, s);
            TGSetup back = null;
            TGSetup.ReadStruct(ref back, buf);
            Assert.Equal(Fields(s), Fields(back));
        }

        [Fact]
        public void KeyRecord_AndSearch()
        {
            // Of the 8 bytes, the first seven form id in little-endian order, so 01..07 gives
            // 0x07060504030201. A last byte of 0xFF marks the key blocked and 0x01 does not; the
            // id is the same either way.
            var blocked = new W1Key(new byte[] { 1, 2, 3, 4, 5, 6, 7, 0xFF });
            Assert.Equal(0x07060504030201ul, blocked.id);
            Assert.True(blocked.blk);
            Assert.Equal("", blocked.name);
            var free = new W1Key(new byte[] { 1, 2, 3, 4, 5, 6, 7, 0x01 });
            Assert.Equal(blocked.id, free.id);
            Assert.False(free.blk);
            var keys = new List<W1Key> { new W1Key { id = 9 }, new W1Key { id = 0x07060504030201ul } };
            // SearshKey returns the list index of the key with the same id, 1 here, and -1 when
            // the seventh byte differs.
            Assert.Equal(1, free.SearshKey(keys));
            Assert.Equal(-1, new W1Key(new byte[] { 1, 2, 3, 4, 5, 6, 8, 0 }).SearshKey(keys));
        }

        [Fact]
        public void Update_DamagedFileStopsBeforeBootLoader()
        {
            // The Guid fragment gives each run its own file name.
            string file = Path.Combine(Path.GetTempPath(), "z5rs_up_bad" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".enc");
            byte[] image = File.ReadAllBytes(Path.Combine(Device.Root, "stubs/ftp/z5rs/z5rs_up_1_0_4.enc"));
            // Flipping one bit at offset 40 of the valid 1.0.4 image makes the file damaged.
            image[40] ^= 0x01;
            File.WriteAllBytes(file, image);
            using (var app = new App())
            {
                try
                {
                    app.Page(13);
                    Properties.Settings.Default.strFirmwareFileName = file;
                    // App.Modal clicks btnUpdate and returns the texts of the message boxes shown;
                    // only the damaged-file message is expected.
                    Assert.Equal(new[] { "Старт загрузки во Flash.\nПоврежден файл." }, App.Modal(() => app.Click("btnUpdate")));
                    App.Pump(300);
                    // After 300 ms of message pumping the device log must still hold no command 5,
                    // so the update stopped before that command was sent.
                    Assert.DoesNotContain("cmd  5 ", app.Dev.Log);
                }
                finally
                {
                    // Restores the firmware file name the other tests start from.
                    Properties.Settings.Default.strFirmwareFileName = "z5rs_up_1_0_3.enc";
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void FtpListing_PicksNewerVersionOnly()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zcftp" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                // The downloaded file lands next to strFirmwareFileName, so pointing that setting
                // into a new temp directory keeps the download there.
                Properties.Settings.Default.strFirmwareFileName = Path.Combine(dir, "z5rs_up_1_0_3.enc");
                var ftp = new TFtpClient("firmware", "<FTP_PASSWORD>", "updates.example", "z5rs");
                string name;
                // The current version 1.0.3 is passed as (1 << 16) + 3 = 65539. The listing holds
                // 1.0.4, so 65540 comes back with its file name, and the file is downloaded byte
                // for byte.
                Assert.Equal((1 << 16) + 4, ftp.GetFtpVersion((1 << 16) + 3, out name));
                Assert.Equal("z5rs_up_1_0_4.enc", name);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Device.Root, "stubs/ftp/z5rs", name)), File.ReadAllBytes(Path.Combine(dir, name)));
                // Asking again with 1.0.4 finds nothing newer and gives 0 and an empty name.
                Assert.Equal(0, ftp.GetFtpVersion((1 << 16) + 4, out name));
                Assert.Equal("", name);
            }
            finally
            {
                Properties.Settings.Default.strFirmwareFileName = "z5rs_up_1_0_3.enc";
                Directory.Delete(dir, true);
            }
        }
    }
}
