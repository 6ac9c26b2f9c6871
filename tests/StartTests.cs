/*
 * Checks start-up and settings. Out of process, the client loads the saved address and logs it.
 * Cfg.Normalize and Cfg.Load are called directly against a fixed temporary directory, including a
 * settings file that does not parse.
 */
using System.IO;
using CalsaVik;
using Xunit;

public class StartTests
{
    [Fact]
    public void Start_opens_the_saved_address_and_logs_it()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url, inProcess: false))
        {
            app.WaitFor("[webview] " + server.Url + " -> ok");
            Assert.Contains("启动：服务器地址 = " + server.Url, app.Log);
        }
    }

    [Fact]
    public void Settings_are_normalized_saved_loaded_and_a_broken_file_is_ignored()
    {
        // Blank input gives the default address.
        Assert.Equal("http://chat.example:88/", Cfg.Normalize("  "));
        Assert.Equal("http://127.0.0.1:88/", Cfg.Normalize(" 127.0.0.1:88 "));
        Assert.Equal("https://im.local/chat/", Cfg.Normalize("https://im.local/chat"));

        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "calsavik-cfg-test"));
        Directory.CreateDirectory(Cfg.Dir);
        // The saved url has no scheme and is normalized as it is loaded.
        File.WriteAllText(Cfg.FilePath, "{\"url\":\"127.0.0.1:9\",\"closeToTray\":false,\"autoStart\":true,\"toldTray\":true}");
        Cfg.Load();
        Assert.Equal("http://127.0.0.1:9/", Cfg.Url);
        Assert.True(!Cfg.CloseToTray && Cfg.AutoStart && Cfg.ToldTray);

        // Load on a file that does not parse must leave Url as it was set just before.
        File.WriteAllText(Cfg.FilePath, "{ url: 坏掉的");
        Cfg.Url = "http://127.0.0.1:10/";
        Cfg.Load();
        Assert.Equal("http://127.0.0.1:10/", Cfg.Url);
        Assert.False(Cfg.CloseToTray);
    }
}
