using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace zConfig.Tests
{
    public class JobTests
    {
        [Fact]
        public void J01_Start_ShowsFirstPageAndPorts()
        {
            using (var app = new App())
            {
                Assert.True(app.Get<Panel>("panel1").Visible);
                var menu = app.Get<MenuStrip>("menuStrip1");
                Assert.Equal("&Порты", menu.Items[1].Text);
                Assert.True(File.Exists(Properties.Settings.Default.strSettingFileName));
            }
        }

        [Fact]
        public void J02_Connect_ShowsPortAndVersion()
        {
            using (var app = new App())
            {
                Assert.Equal(app.Dev.Port, app.Get<ToolStripStatusLabel>("toolStripStatusLblCom").Text);
                Assert.Equal("1.0.3", app.Get<ToolStripStatusLabel>("toolStripStatusLblVFW").Text);
            }
        }

        [Fact]
        public void J17_About_ShowsProductAndVersion()
        {
            using (var app = new App())
            {
                string text = null;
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
        public void J10_LogEmpty_SaysSo()
        {
            using (var app = new App())
            {
                app.Page(11);
                Assert.Equal(new[] { "Журнал пуст." }, App.Modal(() => app.Click("btnLogLoad")));
            }
        }
    }
}
