using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace zConfig.Tests
{
    /// <summary>
    /// The controller stand-in (stubs/controller.py) on a pseudo-terminal of its own.
    /// </summary>
    sealed class Device : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Port = Path.Combine(Path.GetTempPath(), "zc" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly Process proc;
        readonly StringBuilder log = new StringBuilder();

        /// <param name="link">a further link to the pseudo-terminal, made after Port</param>
        /// <param name="options">further options of the stand-in</param>
        public Device(string link = "", string options = "")
        {
            proc = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{Root}/stubs/controller.py {Port} {link} {options}")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            proc.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            for (int i = 0; i < 100 && !File.Exists(link == "" ? Port : link); i++)
                Thread.Sleep(50);
        }

        static string FindRoot()
        {
            string d = Path.GetDirectoryName(typeof(Device).Assembly.Location);
            while (!File.Exists(Path.Combine(d, "stubs", "controller.py")))
                d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        /// <summary>A console line of the stand-in: key, event or adc.</summary>
        public void Send(string line)
        {
            proc.StandardInput.WriteLine(line);
            proc.StandardInput.Flush();
        }

        public string Log { get { lock (log) return log.ToString(); } }

        public void Dispose()
        {
            if (!proc.HasExited)
                Process.Start("kill", proc.Id.ToString()).WaitForExit(); // the stand-in removes its links
            proc.WaitForExit();
        }
    }

    /// <summary>
    /// frmConfig as Program.Main starts it, talking to its own controller stand-in.
    /// </summary>
    sealed class App : IDisposable
    {
        public readonly Device Dev;
        public readonly frmConfig Form;

        /// <param name="port">the saved port, when not the stand-in's Port</param>
        /// <param name="status">the status to wait for, when not "Обмен данными."</param>
        public App(string link = "", string port = null, string options = "", string status = "Обмен данными.")
        {
            Dev = new Device(link, options);
            Properties.Settings.Default.PortName = port ?? Dev.Port;
            Form = new frmConfig();
            Form.Show();
            Until(() => Status == (port == null ? status : "Открытие порта..."));
        }

        public T Get<T>(string name)
        {
            return (T)typeof(frmConfig).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(frmConfig).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(Form, args);
        }

        public string Status { get { return Get<ToolStripStatusLabel>("ts_status").Text; } }

        /// <summary>Selects the tree node whose Tag is tag, as a click on it does.</summary>
        public void Page(int tag)
        {
            TreeView tv = Get<TreeView>("treeView1");
            tv.SelectedNode = tv.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>().Concat(new[] { n }))
                .First(n => n.Tag.ToString() == tag.ToString());
            Pump(300);
        }

        public void Click(string button)
        {
            object c = typeof(frmConfig).GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            if (c is ToolStripItem)
                ((ToolStripItem)c).PerformClick();
            else
                ((Button)c).PerformClick();
        }

        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Until(Func<bool> done, int ms = 8000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Runs action and answers the modal windows it opens, in turn: a message box with the next
        /// DialogResult of answers (OK when none is left), a file dialog with the next string (a file
        /// name). Returns the texts of the message boxes.
        /// </summary>
        public static List<string> Modal(Action action, params object[] answers)
        {
            var texts = new List<string>();
            var queue = new Queue<object>(answers);
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    Type t = f.GetType();
                    if (t.Name == "MessageBoxForm" && f.Visible)
                    {
                        texts.Add((string)t.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        f.DialogResult = queue.Count > 0 && queue.Peek() is DialogResult ? (DialogResult)queue.Dequeue() : DialogResult.OK;
                    }
                    else if (t.Name == "DialogForm" && f.Visible)
                    {
                        object dlg = t.GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                        Type ft = typeof(FileDialog);
                        ((ComboBox)ft.GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg)).Text = (string)queue.Dequeue();
                        ft.GetMethod("OnClickOpenSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dlg, new object[] { null, EventArgs.Empty });
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
            }
            return texts;
        }

        public void Dispose()
        {
            object net = Get<object>("Net");
            net.GetType().GetProperty("eCom").SetValue(net, eComSta.Close);
            Form.Close();
            Form.Dispose();
            Dev.Dispose();
        }
    }
}
