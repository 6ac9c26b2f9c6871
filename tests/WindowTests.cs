using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalsaVik;
using Microsoft.Win32;
using Xunit;

// 通知、窗口和托盘的任务。
public class WindowTests
{
    private const string Hide = "{\"cmd\":\"hide\"}", Flash = "{\"cmd\":\"flash\"}";

    [Fact]
    public void Popup_shows_a_toast_that_keeps_no_focus_opens_the_window_on_click_and_closes_itself()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url, toldTray: true))
        {
            app.Send("{\"cmd\":\"popup\",\"args\":{\"title\":\"张三\",\"body\":\"你好\"}}");
            App.Until(() => app.Ui(() => Toast.AnyOpen));
            // This checks that Toast.ShowNew handed the focus back to the main window.
            Assert.True(app.Ui(() => app.Form.ContainsFocus), "the toast took the focus");
            app.Send(Hide);
            app.Send(Flash);
            // Flash while hidden with a toast open logs that the system balloon is skipped.
            App.Until(() => app.Log.Contains("已有 QQ 式弹窗 → 跳过系统气泡"));
            // OnClick is protected on Control, so reflection raises Click, which shows the main
            // window and closes the toast.
            app.Ui(() => App.Call(typeof(Control), Application.OpenForms.OfType<Toast>().First(), "OnClick", EventArgs.Empty));
            Assert.True(app.Ui(() => app.Form.Visible && !Toast.AnyOpen));

            app.Send("{\"cmd\":\"popup\",\"args\":{\"title\":\"李四\"}}");
            App.Until(() => app.Ui(() => Toast.AnyOpen));
            // Without a click, the toast's 5 s timer closes it, well inside the 8 s limit.
            App.Until(() => !app.Ui(() => Toast.AnyOpen), "the toast stays open", 8000);
        }
    }

    [Fact]
    public void Flash_shows_the_balloon_and_blinks_only_while_hidden()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url, toldTray: true))
        {
            NotifyIcon tray = app.Field<NotifyIcon>("tray");
            app.Send(Flash);
            // Nothing signals a skipped balloon, so the test waits a fixed second while the window
            // is visible.
            Thread.Sleep(1000);
            Assert.Equal("", app.Ui(() => tray.BalloonTipText));
            app.Send(Hide);
            app.Send(Flash);
            App.Until(() => app.Ui(() => tray.BalloonTipText) == "收到新消息（点击托盘图标查看）");
            Assert.True(app.Field<System.Windows.Forms.Timer>("blinkTimer").Enabled);
        }
    }

    [Fact]
    public void Unread_count_shows_in_the_tray_and_blinks_until_cleared()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url))
        {
            NotifyIcon tray = app.Field<NotifyIcon>("tray");
            ToolStripMenuItem top = app.Field<ToolStripMenuItem>("miTop");
            // 进程内的 exe 是测试宿主，图标从测试目录载入
            System.Drawing.Icon normal = MainForm.LoadIcon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tray.png"));
            System.Drawing.Icon alert = MainForm.LoadIcon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dot.ico"));
            app.SetField("icoNormal", normal);
            app.SetField("icoAlert", alert);

            app.Send("{\"cmd\":\"unread\",\"args\":3}");
            App.Until(() => app.Ui(() => tray.Text) == "微聊 · 3 条未读");
            Assert.Equal("打开微聊（3 条未读）", app.Ui(() => top.Text));
            // The blink alternates between the alert and normal icons.
            App.Until(() => app.Ui(() => tray.Icon) == alert);
            App.Until(() => app.Ui(() => tray.Icon) == normal);

            // A negative count shows like zero: plain tray text and no blinking.
            app.Send("{\"cmd\":\"unread\",\"args\":-2}");
            App.Until(() => app.Ui(() => tray.Text) == "微聊");
            Assert.Equal("打开微聊", app.Ui(() => top.Text));
            Assert.False(app.Field<System.Windows.Forms.Timer>("blinkTimer").Enabled);

            app.Send("{\"cmd\":\"unread\",\"args\":2}");
            app.Send("{\"cmd\":\"clear\"}");
            App.Until(() => app.Ui(() => tray.Text) == "微聊");
            Assert.Same(normal, app.Ui(() => tray.Icon));
        }
    }

    [Fact]
    public void Hide_tells_about_the_tray_once_and_show_brings_the_window_back()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url))
        {
            NotifyIcon tray = app.Field<NotifyIcon>("tray");
            app.Send(Hide);
            App.Until(() => !app.Ui(() => app.Form.Visible));
            Assert.Equal("微聊还在后台运行", app.Ui(() => tray.BalloonTipTitle));
            Assert.Contains("\"toldTray\":true", app.Config);

            // Clearing the title shows whether the second hide tells about the tray again;
            // toldTray is already true by then.
            app.Ui(() => tray.BalloonTipTitle = "");
            app.Send("{\"cmd\":\"unread\",\"args\":2}");
            app.Send("{\"cmd\":\"show\"}");
            App.Until(() => app.Ui(() => app.Form.Visible && app.Form.ContainsFocus && tray.Text == "微聊"));
            app.Send(Hide);
            App.Until(() => !app.Ui(() => app.Form.Visible));
            Assert.Equal("", app.Ui(() => tray.BalloonTipTitle));
        }
    }

    [Fact]
    public void Quit_exits_with_code_0()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url, inProcess: false))
        {
            app.WaitFor("[webview] " + server.Url + " -> ok");
            app.Send("{\"cmd\":\"quit\"}");
            Assert.True(app.Proc.WaitForExit(10000));
            Assert.Equal(0, app.Proc.ExitCode);
        }
    }

    [Fact]
    public void Close_box_hides_to_the_tray_or_exits()
    {
        using (Server server = new Server())
        {
            using (App app = new App(server.Url, toldTray: true))
            {
                // With closeToTray, closing hides the window and the program keeps running.
                app.Ui(() => { app.Form.Close(); return 0; });
                Assert.False(app.Ui(() => app.Form.Visible));
                Assert.True(app.Running);
            }
            using (App app = new App(server.Url, closeToTray: false))
            {
                // The close is posted rather than invoked, since it ends the message loop the test
                // thread would be waiting on.
                app.Form.BeginInvoke((MethodInvoker)app.Form.Close);
                App.Until(() => !app.Running);
            }
        }
    }

    [Fact]
    public void Tray_menu_items_do_their_jobs()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url, toldTray: true))
        {
            NotifyIcon tray = app.Field<NotifyIcon>("tray");
            Action<string> click = text => app.Ui(() => { tray.ContextMenuStrip.Items.OfType<ToolStripItem>().First(i => i.Text.StartsWith(text)).PerformClick(); return 0; });
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Registry.CurrentUser.CreateSubKey(run).Dispose();   // Windows 上这个键本来就在

            click("服务器地址");
            // Opened from the menu, the setup page gets an empty reason.
            app.WaitFor("[webview] https://app.local/setup.html?url=" + Uri.EscapeDataString(server.Url) + "&reason= -> ");
            click("重新加载");
            // The count is 2: the start-up load plus the reload.
            app.WaitFor("[webview] " + server.Url + " -> ok", 2);
            click("开发者工具");
            app.WaitFor("[webview] devtools opened");
            click("关闭窗口时收到托盘");
            Assert.Contains("\"closeToTray\":false", app.Config);
            click("开机自启");
            Assert.Contains("\"autoStart\":true", app.Config);
            // Auto start writes a Run value named CalsaVik and removes it when switched off.
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(run).GetValue("CalsaVik"));
            click("开机自启");
            Assert.Contains("\"autoStart\":false", app.Config);
            Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("CalsaVik"));
            app.Send(Hide);
            App.Until(() => !app.Ui(() => app.Form.Visible));
            click("打开微聊");
            Assert.True(app.Ui(() => app.Form.Visible));
            click("退出微聊");
            App.Until(() => !app.Running);
            Assert.False(tray.Visible);
        }
    }

    [Fact]
    public void Page_events_set_the_title_allow_permissions_keep_links_out_reload_after_a_crash_and_open_devtools()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url))
        {
            App.Until(() => app.Ui(() => app.Form.Text) == "聊天页");
            app.Send("permission");
            app.WaitFor("[webview] permission -> Allow");
            app.Send("open http://127.0.0.1:1/link");
            // The link is handled, so it is not opened inside the view.
            app.WaitFor("[webview] new window http://127.0.0.1:1/link -> handled");
            app.Send("crash");
            // After a crash the page is loaded again, giving a second ok for the same address.
            app.WaitFor("[webview] " + server.Url + " -> ok", 2);
            app.Send("{\"cmd\":\"devtools\"}");
            app.WaitFor("[webview] devtools opened");
        }
    }
}
