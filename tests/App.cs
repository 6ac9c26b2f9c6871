using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CalsaVik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 在临时设置目录里启动微聊（进程内走 MainForm.Main，或另起 mono CalsaVik.exe），
// 通过 WebView2 替身的标准输入扮演页面，读它的标准输出。
sealed class App : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "calsavik-" + Guid.NewGuid().ToString("N"));
    public MainForm Form;
    public Process Proc;
    private readonly List<string> output = new List<string>();
    private readonly BlockingCollection<string> input = new BlockingCollection<string>();
    private Thread ui;

    public App(string url, bool inProcess = true, bool closeToTray = true, bool toldTray = false)
    {
        // Set before Cfg.Save so the settings are written under Dir. The child process also sees
        // this variable, because ProcessStartInfo copies the current environment when it is
        // created.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        Cfg.Url = url; Cfg.CloseToTray = closeToTray; Cfg.AutoStart = false; Cfg.ToldTray = toldTray;
        Cfg.Save();
        if (!inProcess)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalsaVik.exe") + "\"");
            psi.UseShellExecute = false; psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            Proc = Process.Start(psi);
            // The handler runs on a thread-pool thread while Count reads the list from the test
            // thread, so both lock it.
            Proc.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (output) { output.Add(e.Data); } } };
            Proc.BeginOutputReadLine();
            return;
        }
        Console.SetIn(new Feed(input));
        Console.SetOut(new Sink(output));
        ui = new Thread(() => Call(typeof(MainForm), null, "Main"));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // The lambda stores the found form as a side effect. The wait then holds until the form
        // has a handle, which Invoke and BeginInvoke need; after that, the first "[webview] " line
        // shows a navigation has finished.
        Until(() => (Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null && Form.IsHandleCreated);
        WaitFor("[webview] ");
    }

    public bool Running { get { return ui.IsAlive; } }
    public string Log { get { return File.ReadAllText(Path.Combine(Cfg.Dir, "pc.log")); } }
    public string Config { get { return File.ReadAllText(Cfg.FilePath); } }

    public void Send(string line)
    {
        if (Proc != null) { Proc.StandardInput.WriteLine(line); } else { input.Add(line); }
    }
    public int Count(string text)
    {
        lock (output) { return output.Count(l => l.Contains(text)); }
    }
    public void WaitFor(string text, int times = 1)
    {
        Until(() => Count(text) >= times, "no \"" + text + "\" on standard output");
    }
    public T Ui<T>(Func<T> f)
    {
        return (T)Form.Invoke(f);
    }
    public T Field<T>(string name)
    {
        return Ui(() => (T)typeof(MainForm).GetField(name, Any).GetValue(Form));
    }
    public void SetField(string name, object value)
    {
        Ui(() => { typeof(MainForm).GetField(name, Any).SetValue(Form, value); return 0; });
    }
    // 调私有方法（Main、Quit、OnClick…）
    public static object Call(Type type, object target, string method, params object[] args)
    {
        return type.GetMethod(method, Any).Invoke(target, args);
    }
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    public static void Until(Func<bool> ok, string why = "timed out", int ms = 15000)
    {
        Stopwatch w = Stopwatch.StartNew();
        // The condition is checked before each 50 ms sleep, so the default 15000 ms allows about
        // 300 polls before the assertion fails the test.
        while (!ok()) { Assert.True(w.ElapsedMilliseconds < ms, why); Thread.Sleep(50); }
    }

    public void Dispose()
    {
        if (Proc != null) { if (!Proc.HasExited) { Proc.Kill(); } }
        else
        {
            input.CompleteAdding();
            if (ui.IsAlive) { Form.BeginInvoke((MethodInvoker)(() => Call(typeof(MainForm), Form, "Quit"))); }
            ui.Join(10000);
        }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    private sealed class Feed : TextReader
    {
        private readonly BlockingCollection<string> q;
        public Feed(BlockingCollection<string> q) { this.q = q; }
        public override string ReadLine()
        {
            // Take blocks until a line is queued. Once adding is complete and the queue is empty,
            // it throws, and that is turned into null, the usual end-of-input answer.
            try { return q.Take(); } catch (InvalidOperationException) { return null; }
        }
    }
    private sealed class Sink : TextWriter
    {
        private readonly List<string> lines;
        public Sink(List<string> lines) { this.lines = lines; }
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        /// <summary>
        /// Only whole lines written through WriteLine(string) are captured. Other writes fall to
        /// the base TextWriter, whose Write(char) does nothing.
        /// </summary>
        public override void WriteLine(string s) { lock (lines) { lines.Add(s); } }
    }
}

// 本机 127.0.0.1 上的聊天服务器：/ 是带标题的聊天页，/im/App/config 是 testServer 取的配置。
sealed class Server : IDisposable
{
    public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
    private readonly HttpListener listener = new HttpListener();

    public Server()
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = listener.GetContext();
                    string path = c.Request.Url.AbsolutePath;
                    string body = path == "/" ? "<html><head><title>聊天页</title></head></html>" : "{\"name\":\"weiliao\"}";
                    // Only "/" and "/im/App/config" return 200. Any other path gets the same JSON
                    // body with a 404.
                    c.Response.StatusCode = path == "/" || path == "/im/App/config" ? 200 : 404;
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    // 一个此刻没人监听的端口
    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        listener.Close();
    }
}
