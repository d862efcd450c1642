using System;
using System.Reflection;
using System.Windows.Forms;

namespace LanleNia.Tests
{
    // What a user sees and clicks, reached from the tests.
    internal static class Ui
    {
        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static ToolStripMenuItem MenuItem(TrayApp app, string startsWith)
        {
            foreach (ToolStripItem i in Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items)
                if (i is ToolStripMenuItem && i.Text.StartsWith(startsWith)) return (ToolStripMenuItem)i;
            throw new InvalidOperationException("no menu item " + startsWith);
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T t = c as T;
                if (t != null && match(t)) return t;
                t = Find(c, match);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Answers the next modal window (a message box or a prompt) with the given result, after
        /// letting the action fill it in. Returns the window's text, or null while none has opened.
        /// </summary>
        public static Func<string> Answer(DialogResult result, Action<Form> fill = null)
        {
            string seen = null;
            Timer t = new Timer();
            t.Interval = 50;
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (!f.Modal) continue;
                    t.Stop();
                    seen = f.Text + "\n" + Text(f);
                    if (fill != null) fill(f);
                    f.DialogResult = result;
                    return;
                }
            };
            t.Start();
            return () => seen;
        }

        // The texts of its controls, and those a message box draws itself.
        private static string Text(Control c)
        {
            string s = "";
            foreach (Control k in c.Controls) s += k.Text + "\n" + Text(k);
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (f.FieldType == typeof(string) && f.DeclaringType == c.GetType()) s += f.GetValue(c) + "\n";
            return s;
        }
    }
}
