/*
 * Drives the Dropbox setup dialog through its text boxes and buttons while a timer closes each
 * message box it raises and records the caption, then checks the dialog result, its public fields
 * and what was posted to a local token endpoint. TokenEndpoint redirects the token exchange
 * through the process-wide DROPBOX_TOKEN_URL variable, which is why test parallelization is turned
 * off: concurrent tests would overwrite each other's endpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MobileInventoryCSLibrary.DropBoxAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileInventoryCSLibrary.Tests
{
    public class DropboxSetupTests
    {
        // A token endpoint on 127.0.0.1 that DROPBOX_TOKEN_URL points at for one test.
        private sealed class TokenEndpoint : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// One dictionary per request, mapping form field to decoded value; it is filled on the
            /// serve task and read by the tests after the dialog has closed.
            /// </summary>
            public readonly List<Dictionary<string, string>> Requests = new List<Dictionary<string, string>>();

            public TokenEndpoint(int status, string json)
            {
                // Binding port 0 lets the system pick a free port; the probe is stopped so the
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The prefix covers every path on the port, so the /oauth2/token address set below
                // reaches this listener.
                this.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                this.listener.Start();
                Environment.SetEnvironmentVariable("DROPBOX_TOKEN_URL", $"http://127.0.0.1:{port}/oauth2/token");
                // The serve loop runs in the background and ends when Dispose closes the listener
                // and the pending GetContextAsync throws.
                Task.Run(() => this.Serve(status, json));
            }

            private async Task Serve(int status, string json)
            {
                while (true)
                {
                    HttpListenerContext context = await this.listener.GetContextAsync();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Splits the form body into pairs: "code=code-1&grant_type=authorization_code"
                    // gives code to code-1 and grant_type to authorization_code, with only the
                    // values URL-decoded.
                    this.Requests.Add(body.Split('&').Select(p => p.Split('='))
                        .ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1])));
                    byte[] answer = Encoding.UTF8.GetBytes(json);
                    // Status and content type are set before the body is written, because the
                    // headers go out with the first write.
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                // Cleared so that later tests fall back to the default token address.
                Environment.SetEnvironmentVariable("DROPBOX_TOKEN_URL", null);
                this.listener.Close();
            }
        }

        // Shows the dialog modally and runs act once it is shown. Each message box it raises is
        // closed and its caption kept in captions; once `boxes` were closed, check runs and the
        // dialog is closed if it is still open.
        private static DialogResult Run(frmDropboxSetup form, Action act, int boxes, List<string> captions, Action check = null)
        {
            // Disposed on return, so that no tick reaches the next test's dialog.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Caps the wait at 30 seconds, so a test whose expected boxes never appear still
                // gets its dialog closed instead of blocking in ShowDialog.
                var clock = Stopwatch.StartNew();
                // The Windows Forms timer ticks on the UI thread, also while a message box runs
                // its own modal loop, so a box opened by a click is closed from here.
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box != null)
                    {
                        captions.Add(box.Text);
                        box.Close();
                    }
                    else if (captions.Count >= boxes || clock.Elapsed.TotalSeconds > 30)
                    {
                        // Stopping first makes check and the closing run once, on the first tick
                        // with no box open after the expected count.
                        timer.Stop();
                        check?.Invoke();
                        // A dialog that closed itself is left alone; closing one that is still
                        // open makes ShowDialog return Cancel.
                        if (form.Visible) form.Close();
                    }
                };
                // Both handlers are attached before ShowDialog, which blocks; starting in Shown
                // means ticks and act begin only once the modal loop runs.
                form.Shown += (s, e) => { timer.Start(); act(); };
                return form.ShowDialog();
            }
        }

        /// <summary>
        /// Matches buttons placed directly on the form by text prefix; Single throws when none or
        /// more than one starts with the text.
        /// </summary>
        private static Button ButtonOf(Form form, string text) =>
            form.Controls.OfType<Button>().Single(b => b.Text.StartsWith(text));

        // Fills the three boxes, clicks Connect and closes the one message box that follows.
        private static DialogResult Connect(frmDropboxSetup form, string key, string secret, string code, List<string> captions, Action check = null) =>
            Run(form, () =>
            {
                // Find without searching children looks only at controls placed directly on the
                // form; [0] throws if the name is absent.
                form.Controls.Find("txtAppKey", false)[0].Text = key;
                form.Controls.Find("txtAppSecret", false)[0].Text = secret;
                form.Controls.Find("txtAuthCode", false)[0].Text = code;
                ButtonOf(form, "Step 4").PerformClick();
            }, 1, captions, check);

        [Fact]
        public void OpenBrowserWarnsWithoutAppKeyAndUrlAsksForOfflineCode()
        {
            var form = new frmDropboxSetup();
            Control step3 = form.Controls.Find("lblStep2", false)[0];
            string before = step3.Text;
            var captions = new List<string>();

            Run(form, () => ButtonOf(form, "Step 2").PerformClick(), 1, captions);

            Assert.Equal(new[] { "Validation" }, captions);
            Assert.Equal(before, step3.Text);

            string url = DropboxService.GetAuthorizationUrl("my key");
            Assert.StartsWith("https://www.dropbox.com/oauth2/authorize?", url);
            Assert.Contains("client_id=my%20key", url);
            Assert.Contains("response_type=code", url);
            Assert.Contains("token_access_type=offline", url);
        }

        [Fact]
        public void ConnectStoresCredentialsAndRefreshToken()
        {
            using (var endpoint = new TokenEndpoint(200, "{\"access_token\": \"at-1\", \"token_type\": \"bearer\", \"expires_in\": 14400, \"refresh_token\": \"rt-42\", \"account_id\": \"dbid:1\", \"uid\": \"1\"}"))
            {
                var form = new frmDropboxSetup();
                var captions = new List<string>();

                // The spaced key is expected back trimmed, both in DropboxAppKey and in the
                // client_id posted to the endpoint.
                DialogResult result = Connect(form, " key ", "secret", "code-1", captions);

                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(new[] { "Connected!" }, captions);
                Assert.Equal("key", form.DropboxAppKey);
                Assert.Equal("secret", form.DropboxAppSecret);
                Assert.Equal("rt-42", form.DropboxAuthCodeRefreshToken);
                var sent = Assert.Single(endpoint.Requests);
                Assert.Equal("code-1", sent["code"]);
                Assert.Equal("authorization_code", sent["grant_type"]);
                Assert.Equal("key", sent["client_id"]);
                Assert.Equal("secret", sent["client_secret"]);
            }
        }

        [Fact]
        public void RejectedCodeKeepsDialogOpenAndFieldsEmpty()
        {
            // A 400 answer makes ExchangeCodeForRefreshToken throw with the status and body, which
            // the dialog is expected to report as Connection Failed.
            using (var endpoint = new TokenEndpoint(400, "{\"error\": \"invalid_grant\", \"error_description\": \"code doesn't exist or has expired\"}"))
            {
                var form = new frmDropboxSetup();
                var captions = new List<string>();
                bool openAfterBox = false;

                // check reads Visible after the box is closed but before Run closes the dialog, so
                // it shows that the failure alone left the dialog open.
                DialogResult result = Connect(form, "key", "secret", "used-code", captions, () => openAfterBox = form.Visible);

                Assert.Equal(new[] { "Connection Failed" }, captions);
                Assert.True(openAfterBox);
                Assert.True(ButtonOf(form, "Step 4").Enabled);
                Assert.NotEqual(DialogResult.OK, result);
                Assert.Null(form.DropboxAppKey);
                Assert.Null(form.DropboxAppSecret);
                Assert.Null(form.DropboxAuthCodeRefreshToken);
            }
        }

        /// <summary>
        /// Each row blanks one box; the whitespace-only secret counts as empty too.
        /// </summary>
        [Theory]
        [InlineData("", "secret", "code")]
        [InlineData("key", " ", "code")]
        [InlineData("key", "secret", "")]
        public void ConnectWithAnEmptyBoxWarnsAndSendsNothing(string key, string secret, string code)
        {
            // The endpoint runs so that any request the dialog did send would be recorded.
            using (var endpoint = new TokenEndpoint(200, "{\"refresh_token\": \"rt\"}"))
            {
                var form = new frmDropboxSetup();
                var captions = new List<string>();

                Connect(form, key, secret, code, captions);

                Assert.Equal(new[] { "Validation" }, captions);
                Assert.Empty(endpoint.Requests);
                Assert.Null(form.DropboxAuthCodeRefreshToken);
            }
        }

        [Fact]
        public void CancelClosesWithoutOk()
        {
            var form = new frmDropboxSetup();

            // With zero boxes expected, the first tick after the Cancel click finds no other form
            // and stops; the dialog is already hidden, so Run closes nothing.
            DialogResult result = Run(form, () => ButtonOf(form, "Cancel").PerformClick(), 0, new List<string>());

            Assert.NotEqual(DialogResult.OK, result);
            Assert.False(form.Visible);
        }
    }
}
