/*
 * Shows borderless, always-on-top notices at the bottom right of the primary screen's working area
 * without taking activation. A click on a notice brings up the owner's main window and closes the
 * notice. All open notices share one static list: ShowNew places each new notice above the highest
 * one still open. Each notice removes itself from that list when it closes, either after its
 * five-second timer or on a click, and AnyOpen reports on that list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaVik
{
    // QQ 式右下角原生弹窗（收消息时用，不抢焦点、不遮挡输入框）：几秒后自己关，点一下打开主窗口。
    internal class Toast : Form
    {
        private static readonly List<Toast> open = new List<Toast>();
        private readonly string title, body;

        public static bool AnyOpen { get { return open.Count > 0; } }

        public static void ShowNew(MainForm owner, string title, string body)
        {
            Toast t = new Toast(title, body);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int bottom = wa.Bottom;
            foreach (Toast o in open) { bottom = Math.Min(bottom, o.Top); }   // 叠在还开着的弹窗上方
            // With a working area ending at y 1040 and nothing open, the notice goes at y 1040 -
            // 90 - 8 = 942; while that one is still open, the next goes at 942 - 90 - 8 = 844.
            t.Location = new Point(wa.Right - t.Width - 8, bottom - t.Height - 8);
            t.Click += delegate { owner.ShowMain(); t.Close(); };
            // Read before Show, because showing is the step that may move focus into the notice.
            bool hadFocus = owner.ContainsFocus;
            open.Add(t);
            t.Show();
            if (hadFocus && !owner.ContainsFocus) { owner.Focus(); }   // Mono 显示窗体时总给它焦点（不管 ShowWithoutActivation），还回去
        }

        private Toast(string title, string body)
        {
            this.title = title; this.body = body;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Size = new Size(300, 90);
            BackColor = Color.White;
            Timer life = new Timer();
            life.Interval = 5000;
            life.Tick += delegate { Close(); };
            life.Start();
            FormClosed += delegate { life.Dispose(); open.Remove(this); };
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawRectangle(Pens.Gray, 0, 0, Width - 1, Height - 1);
            using (Font bold = new Font(Font, FontStyle.Bold))
            {
                e.Graphics.DrawString(title, bold, Brushes.Black, 12, 10);
            }
            e.Graphics.DrawString(body, Font, Brushes.DimGray, new RectangleF(12, 36, Width - 24, Height - 44));
        }
    }
}
