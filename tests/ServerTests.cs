using System;
using Xunit;

// 服务器地址相关的任务：getServer / setServer / testServer 和离线兜底的设置页。
public class ServerTests
{
    private static readonly string Dead = "http://127.0.0.1:" + Server.FreePort() + "/";

    [Fact]
    public void GetServer_answers_the_saved_address()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url))
        {
            app.Send("{\"cmd\":\"getServer\",\"id\":7}");
            // The reply carries the request's id as replyTo.
            app.WaitFor("[page] {\"replyTo\":7,\"value\":\"" + server.Url + "\"}");
        }
    }

    [Fact]
    public void SetServer_normalizes_saves_and_navigates()
    {
        using (Server server = new Server())
        using (App app = new App(Dead))
        {
            app.Send("{\"cmd\":\"setServer\",\"id\":3,\"args\":\"" + server.Url.Substring(7).TrimEnd('/') + "\"}");
            app.WaitFor("[page] {\"replyTo\":3,\"value\":\"" + server.Url + "\"}");
            app.WaitFor("[webview] " + server.Url + " -> ok");
            Assert.Contains("\"url\":\"" + server.Url + "\"", app.Config);
            // The window title follows the title of the Server's "/" page.
            App.Until(() => app.Ui(() => app.Form.Text) == "聊天页");
        }
    }

    [Fact]
    public void TestServer_reports_success_and_failure()
    {
        using (Server server = new Server())
        using (App app = new App(server.Url))
        {
            app.Send("{\"cmd\":\"testServer\",\"id\":4,\"args\":\"" + server.Url + "\"}");
            app.WaitFor("[page] {\"replyTo\":4,\"value\":{\"ok\":true,\"status\":200,\"body\":\"{\\\"name\\\":\\\"weiliao\\\"}\"}}");
            app.Send("{\"cmd\":\"testServer\",\"id\":5,\"args\":\"" + Dead + "\"}");
            app.WaitFor("[page] {\"replyTo\":5,\"value\":{\"ok\":false,\"status\":0,\"body\":\"");
            // No line may have an empty body after status 0.
            Assert.Equal(0, app.Count("\"status\":0,\"body\":\"\"}"));   // 失败时 body 是错误信息
        }
    }

    [Fact]
    public void Unreachable_server_opens_the_setup_page_and_close_goes_back()
    {
        using (Server server = new Server())
        using (App app = new App(Dead, inProcess: false))
        {
            app.WaitFor("[webview] https://app.local/setup.html?url=" + Uri.EscapeDataString(Dead) + "&reason=" + Uri.EscapeDataString("连不上服务器：CannotConnect") + " -> ok");
            app.Send("close");
            // Waits for two lines: the failed load at start-up plus a second one, which shows that
            // close went back to the dead address.
            app.WaitFor("[webview] " + Dead + " -> CannotConnect", 2);
            // Without an id no reply is expected, so only the navigation is awaited.
            app.Send("{\"cmd\":\"setServer\",\"args\":\"" + server.Url + "\"}");
            app.WaitFor("[webview] " + server.Url + " -> ok");
        }
    }
}
