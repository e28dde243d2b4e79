/*
 * Exercises the FeedbackClient window through reflection by reading its non-public fields input,
 * submit and status, typing text, clicking and then pumping the message loop until the window
 * reacts. A local HttpListener on a free loopback port receives what the window sends, and the
 * FEEDBACK_API variable points the window at it. The failure test binds nothing to that port, so
 * its send cannot connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class FeedbackClientTests {
    /// <summary>
    /// The type is loaded by name, so every member below is found by reflection rather than
    /// compiled against.
    /// </summary>
    static readonly Type Window = Assembly.Load("FeedbackClient").GetType("FeedbackClient");
    static readonly string Prefix = "http://127.0.0.1:" + FreePort() + "/";

    // The window's class reads the address once, so it is set before that class is first used.
    static FeedbackClientTests() => Environment.SetEnvironmentVariable("FEEDBACK_API", Prefix + "api/student-feedback");

    static int FreePort() {
        // Port 0 asks the OS for any free port, and stopping the probe leaves that port for the
        // tests' listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a renamed field surfaces here as a
    /// NullReferenceException.
    /// </summary>
    static T Part<T>(Form form, string name) =>
        (T)Window.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    static void PumpUntil(Func<bool> done) {
        // DoEvents runs queued window messages on this thread, checking every 10 ms for at most 20
        // seconds; the final assert fails the test on timeout.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < deadline; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(done());
    }

    static Form Click(string text) {
        // Work the window posts back to its context is queued to this thread, where PumpUntil's
        // DoEvents runs it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Passing true allows a non-public parameterless constructor.
        var form = (Form)Activator.CreateInstance(Window, true);
        form.Show();
        Part<TextBox>(form, "input").Text = text;
        Part<Button>(form, "submit").PerformClick();
        return form;
    }

    [Fact]
    public void MainOpensTheWindow() {
        var shown = new List<string>();
        EventHandler idle = null;
        // The handler removes itself so it runs once, and closing the only open form lets Main's
        // message loop end so Invoke returns.
        Application.Idle += idle = (s, e) => {
            Application.Idle -= idle;
            foreach (Control control in Application.OpenForms[0].Controls) shown.Add(control.GetType().Name + ":" + control.Text);
            Application.OpenForms[0].Close();
        };
        Window.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        Assert.Equal(new[] { "TextBox:", "Button:提交", "Label:" }, shown);
    }

    [Fact]
    public void WhitespaceIsNotSent() {
        using (var form = Click(" \r\n\t ")) {
            Assert.Equal("请先填写反馈内容", Part<Label>(form, "status").Text);
            Assert.True(Part<Button>(form, "submit").Enabled);
        }
    }

    [Fact]
    public void SendPostsJsonAndClearsTheBox() {
        using (var listener = new HttpListener()) {
            listener.Prefixes.Add(Prefix);
            listener.Start();
            // The wait is started before the click so the request is caught.
            var arrived = listener.GetContextAsync();
            using (var form = Click("  老师讲得很清楚  ")) {
                PumpUntil(() => arrived.IsCompleted);
                // The button stays disabled until the response is closed.
                Assert.False(Part<Button>(form, "submit").Enabled);
                var request = arrived.Result.Request;
                Assert.Equal("application/json; charset=utf-8", request.ContentType);
                var body = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(new StreamReader(request.InputStream).ReadToEnd());
                Assert.Equal("老师讲得很清楚", body["text"]);
                Assert.Equal(Environment.MachineName, body["machineName"]);
                var ip = body["localIp"];
                Assert.True(ip == "" || IPAddress.Parse(ip).AddressFamily == AddressFamily.InterNetwork && !ip.StartsWith("127.") && !ip.StartsWith("169.254."), ip);
                // Closing the response answers with the default 200 status.
                arrived.Result.Response.Close();
                PumpUntil(() => Part<Button>(form, "submit").Enabled);
                Assert.Equal("提交成功，感谢您的反馈", Part<Label>(form, "status").Text);
                Assert.Equal("", Part<TextBox>(form, "input").Text);
            }
        }
    }

    [Fact]
    public void FailedSendKeepsTheText() {
        using (var form = Click("课程很好")) {
            PumpUntil(() => Part<Button>(form, "submit").Enabled);
            Assert.Equal("提交失败，请检查网络后重试", Part<Label>(form, "status").Text);
            Assert.Equal("课程很好", Part<TextBox>(form, "input").Text);
        }
    }
}
