using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace zConfig
{
    /// <summary>
    /// Группа режима шлейфа: радиокнопки режима и TabControl, каждая вкладка которого держит
    /// параметры своего режима. Вкладки скрываются, видна панель выбранного режима.
    /// </summary>
    public class GroupBoxShl : GroupBox
    {
        List<Panel> Panels = new List<Panel>();

        public void GroupBoxInit()
        {
            TabControl tab = AllControls(this).OfType<TabControl>().FirstOrDefault();
            if (tab == null)
                return;
            tab.Visible = false;
            // Как и в frmConfigurator_Load: панель каждой вкладки переносится на родителя
            // TabControl на его место.
            foreach (TabPage pg in tab.TabPages)
            {
                Panel p = pg.Controls[0] as Panel;
                Panels.Add(p);
                p.Parent = tab.Parent;
                p.Location = tab.Location;
                p.Visible = false;
            }
            RadioButton rb = Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked);
            DisplayPanel(rb == null ? 0 : int.Parse(rb.Tag.ToString()));
        }

        public void DisplayPanel(int i)
        {
            for (int n = 0; n < Panels.Count; n++)
                Panels[n].Visible = (n == i);
        }

        public void SaveBits(ref UInt32 bits)
        {
            bits = GetBits(this);
        }

        public void RestoreBits(UInt32 bits)
        {
            SetBits(this, bits);
        }

        /// <summary>
        /// Все вложенные элементы, в порядке обхода в глубину.
        /// </summary>
        public static IEnumerable<Control> AllControls(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in AllControls(x))
                    yield return y;
            }
        }

        static IEnumerable<ButtonBase> Checks(Control c)
        {
            return AllControls(c).Where(x => x is RadioButton || x is CheckBox).Cast<ButtonBase>().ToList();
        }

        /// <summary>
        /// Состояние всех радиокнопок и флажков, по биту на элемент.
        /// </summary>
        public static UInt32 GetBits(Control c)
        {
            UInt32 bits = 0;
            int i = 0;
            foreach (ButtonBase b in Checks(c))
            {
                bool on = (b is RadioButton) ? ((RadioButton)b).Checked : ((CheckBox)b).Checked;
                if (on)
                    bits |= 1u << i;
                i++;
            }
            return bits;
        }

        public static void SetBits(Control c, UInt32 bits)
        {
            int i = 0;
            foreach (ButtonBase b in Checks(c))
            {
                bool on = (bits & (1u << i++)) != 0;
                if (b is RadioButton)
                {
                    if (on)
                        ((RadioButton)b).Checked = true;
                }
                else
                    ((CheckBox)b).Checked = on;
            }
        }
    }
}
