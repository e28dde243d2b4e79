/*
 * A Windows Forms window collects feedback text and posts it as JSON, with the first usable local
 * IPv4 address and the machine name, to a fixed HTTPS endpoint. Send runs on each click: it
 * validates the text, looks up the address, serializes and uploads the body, then reports the
 * outcome in the status label.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class FeedbackClient : Form {
    static readonly string Api = Environment.GetEnvironmentVariable("FEEDBACK_API") ?? "https://feedback.example/api/student-feedback";
    readonly TextBox input = new TextBox();
    readonly Button submit = new Button();
    readonly Label status = new Label();

    FeedbackClient() {
        Text = "学员反馈";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 310);
        MinimumSize = new Size(400, 260);
        Font = new Font("Microsoft YaHei", 10);
        BackColor = Color.FromArgb(247, 249, 253);

        input.Multiline = true;
        input.ScrollBars = ScrollBars.Vertical;
        input.MaxLength = 5000;
        input.SetBounds(24, 24, 472, 190);
        input.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        submit.Text = "提交";
        submit.SetBounds(376, 232, 120, 42);
        submit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        submit.BackColor = Color.FromArgb(55, 105, 204);
        submit.ForeColor = Color.White;
        submit.FlatStyle = FlatStyle.Flat;
        // Awaiting Send lets its status and button updates after the upload resume on the UI
        // thread.
        submit.Click += async (s, e) => await Send();

        status.SetBounds(24, 240, 340, 25);
        status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        status.ForeColor = Color.FromArgb(80, 98, 125);

        Controls.AddRange(new Control[] { input, submit, status });
    }

    static string DeviceIp() {
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            foreach (var address in nic.GetIPProperties().UnicastAddresses) {
                if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address.Address) &&
                    !address.Address.ToString().StartsWith("169.254.")) return address.Address.ToString();
            }
        }
        // If nothing qualifies, the empty string is still sent as localIp.
        return "";
    }

    async Task Send() {
        var message = input.Text.Trim();
        // The text is trimmed first, so input that is only whitespace counts as empty and nothing
        // is sent.
        if (message.Length == 0) {
            status.Text = "请先填写反馈内容";
            return;
        }
        var ip = DeviceIp();
        // The button stays disabled until the finally block, so a second click can't start a
        // parallel upload.
        submit.Enabled = false;
        status.Text = "正在提交…";
        try {
            // The property names of the anonymous object become the JSON keys.
            var body = new JavaScriptSerializer().Serialize(new { text = message, localIp = ip, machineName = Environment.MachineName });
            using (var client = new WebClient()) {
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                client.Encoding = System.Text.Encoding.UTF8;
                await client.UploadStringTaskAsync(new Uri(Api), "POST", body);
            }
            // The text is cleared only after the upload finishes without throwing.
            input.Clear();
            status.Text = "提交成功，感谢您的反馈";
        } catch {
            status.Text = "提交失败，请检查网络后重试";
        } finally {
            submit.Enabled = true;
        }
    }

    [STAThread]
    static void Main() {
        // TLS 1.2 is set before the window opens, so it applies to every upload.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new FeedbackClient());
    }
}
