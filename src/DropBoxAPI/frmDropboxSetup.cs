/*
 * Runs a one-time Dropbox setup dialog: the user enters an app key and secret, opens the
 * authorization page in a browser, pastes the returned code, and the form exchanges it for a
 * refresh token. The key, secret and token are handed back through public fields. The fields are
 * filled only when the exchange succeeds, and DialogResult is then set to OK before the form
 * closes. Cancel closes the form without setting the fields or OK.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

namespace MobileInventoryCSLibrary.DropBoxAPI
{
    public class frmDropboxSetup : Form
    {
        private Panel panel1;
        private Label lblTitle;
        private Label lblInstructions;
        private Label lblKey;
        private TextBox txtAppKey;
        private Label lblSecret;
        private TextBox txtAppSecret;
        private Button btnOpenBrowser;
        private Label lblStep2;
        private Label lblCode;
        private TextBox txtAuthCode;
        private Button btnConnect;
        private Button btnCancel;

        // Public fields to return results
        public string DropboxAppKey;
        public string DropboxAppSecret;
        /// <summary>
        /// Holds the refresh token returned by the exchange, not the pasted code; all three fields
        /// stay null unless Connect succeeds.
        /// </summary>
        public string DropboxAuthCodeRefreshToken;

        public frmDropboxSetup()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.lblTitle = new Label();
            this.lblInstructions = new Label();
            this.lblKey = new Label();
            this.txtAppKey = new TextBox();
            this.lblSecret = new Label();
            this.txtAppSecret = new TextBox();
            this.btnOpenBrowser = new Button();
            this.lblStep2 = new Label();
            this.lblCode = new Label();
            this.txtAuthCode = new TextBox();
            this.btnConnect = new Button();
            this.btnCancel = new Button();

            this.panel1.SuspendLayout();
            this.SuspendLayout();

            // panel1
            this.panel1.BackColor = Color.SteelBlue;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Size = new Size(600, 65);
            this.panel1.Controls.Add(this.lblTitle);

            // lblTitle
            this.lblTitle.Text = "  Dropbox Setup — One Time Only";
            this.lblTitle.Font = new Font("Arial", 14, FontStyle.Bold);
            this.lblTitle.ForeColor = Color.White;
            this.lblTitle.Location = new Point(5, 18);
            this.lblTitle.Size = new Size(590, 35);

            // lblInstructions
            this.lblInstructions.Text = "Step 1:  Go to dropbox.com/developers/apps → click your app → Settings tab.\r\nCopy your App Key and App Secret and paste them in the fields below.";
            this.lblInstructions.Location = new Point(20, 80);
            this.lblInstructions.Size = new Size(555, 42);
            this.lblInstructions.Font = new Font("Arial", 9);
            this.lblInstructions.ForeColor = Color.DarkSlateGray;

            // lblKey
            this.lblKey.Text = "App Key:";
            this.lblKey.Location = new Point(20, 138);
            this.lblKey.Size = new Size(80, 23);
            this.lblKey.Font = new Font("Arial", 9, FontStyle.Bold);

            // txtAppKey
            this.txtAppKey.Location = new Point(110, 135);
            this.txtAppKey.Name = "txtAppKey";
            this.txtAppKey.Size = new Size(300, 23);
            this.txtAppKey.Font = new Font("Arial", 9);
            this.txtAppKey.TabIndex = 0;

            // lblSecret
            this.lblSecret.Text = "App Secret:";
            this.lblSecret.Location = new Point(20, 175);
            this.lblSecret.Size = new Size(80, 23);
            this.lblSecret.Font = new Font("Arial", 9, FontStyle.Bold);

            // txtAppSecret
            this.txtAppSecret.Location = new Point(110, 172);
            this.txtAppSecret.Name = "txtAppSecret";
            this.txtAppSecret.Size = new Size(300, 23);
            this.txtAppSecret.Font = new Font("Arial", 9);
            this.txtAppSecret.PasswordChar = '*';
            this.txtAppSecret.TabIndex = 1;

            // btnOpenBrowser
            this.btnOpenBrowser.Text = "Step 2:  Open Dropbox Authorization in Browser";
            this.btnOpenBrowser.Location = new Point(20, 215);
            this.btnOpenBrowser.Size = new Size(360, 38);
            this.btnOpenBrowser.BackColor = Color.SteelBlue;
            this.btnOpenBrowser.ForeColor = Color.White;
            this.btnOpenBrowser.Font = new Font("Arial", 9, FontStyle.Bold);
            this.btnOpenBrowser.FlatStyle = FlatStyle.Flat;
            this.btnOpenBrowser.TabIndex = 2;
            this.btnOpenBrowser.Click += new EventHandler(this.btnOpenBrowser_Click);

            // lblStep2
            this.lblStep2.Text = "Step 3:  After clicking Allow in the browser, copy the code shown and paste it below.";
            this.lblStep2.Location = new Point(20, 265);
            this.lblStep2.Size = new Size(555, 23);
            this.lblStep2.Name = "lblStep2";
            this.lblStep2.Font = new Font("Arial", 9);
            this.lblStep2.ForeColor = Color.DarkSlateGray;

            // lblCode
            this.lblCode.Text = "Auth Code:";
            this.lblCode.Location = new Point(20, 302);
            this.lblCode.Size = new Size(80, 23);
            this.lblCode.Font = new Font("Arial", 9, FontStyle.Bold);

            // txtAuthCode
            this.txtAuthCode.Location = new Point(110, 299);
            this.txtAuthCode.Name = "txtAuthCode";
            this.txtAuthCode.Size = new Size(460, 23);
            this.txtAuthCode.Font = new Font("Arial", 9);
            this.txtAuthCode.TabIndex = 3;

            // btnConnect
            this.btnConnect.Text = "Step 4:  Connect to Dropbox";
            this.btnConnect.Location = new Point(20, 345);
            this.btnConnect.Size = new Size(230, 40);
            this.btnConnect.BackColor = Color.SeaGreen;
            this.btnConnect.ForeColor = Color.White;
            this.btnConnect.Font = new Font("Arial", 10, FontStyle.Bold);
            this.btnConnect.FlatStyle = FlatStyle.Flat;
            this.btnConnect.TabIndex = 4;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);

            // btnCancel
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Location = new Point(480, 345);
            this.btnCancel.Size = new Size(90, 40);
            this.btnCancel.Font = new Font("Arial", 9);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);

            // Form
            this.ClientSize = new Size(600, 405);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmDropboxSetup";
            this.Text = "Dropbox Setup";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.lblInstructions);
            this.Controls.Add(this.lblKey);
            this.Controls.Add(this.txtAppKey);
            this.Controls.Add(this.lblSecret);
            this.Controls.Add(this.txtAppSecret);
            this.Controls.Add(this.btnOpenBrowser);
            this.Controls.Add(this.lblStep2);
            this.Controls.Add(this.lblCode);
            this.Controls.Add(this.txtAuthCode);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnCancel);

            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // Opens Dropbox authorization page in browser
        private void btnOpenBrowser_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.txtAppKey.Text))
            {
                MessageBox.Show("Please enter your App Key first.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the key is needed to build the URL, so the secret is not checked until Connect.
            // Trimming keeps pasted spaces out of the URL.
            string url = DropboxService.GetAuthorizationUrl(this.txtAppKey.Text.Trim());
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            // Rewrites the Step 3 hint in green as visible confirmation that the browser step ran.
            this.lblStep2.Text = "Step 3:  Browser opened! Click Allow on the Dropbox page, then copy the code and paste it below.";
            this.lblStep2.ForeColor = Color.DarkGreen;
        }

        // Exchanges code for refresh token and stores credentials in the public fields
        private async void btnConnect_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.txtAppKey.Text))
            {
                MessageBox.Show("Please enter your App Key.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(this.txtAppSecret.Text))
            {
                MessageBox.Show("Please enter your App Secret.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(this.txtAuthCode.Text))
            {
                MessageBox.Show("Please paste the authorization code from the browser.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button during the await stops a second click from sending the same
            // code again. The finally block re-enables it after both success and failure.
            this.btnConnect.Enabled = false;
            this.btnConnect.Text = "Connecting...";

            try
            {
                // If the exchange throws, control jumps to the catch and the public fields keep
                // their previous values.
                string refreshToken = await DropboxService.ExchangeCodeForRefreshToken(
                    this.txtAppKey.Text.Trim(),
                    this.txtAppSecret.Text.Trim(),
                    this.txtAuthCode.Text.Trim()
                );

                // Save results to public fields
                this.DropboxAppKey = this.txtAppKey.Text.Trim();
                this.DropboxAppSecret = this.txtAppSecret.Text.Trim();
                this.DropboxAuthCodeRefreshToken = refreshToken;

                MessageBox.Show(
                    "Dropbox connected successfully!\r\n\r\nYour credentials have been saved permanently.\r\nYou will never need to do this setup again.",
                    "Connected!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );

                // Setting DialogResult lets a caller of ShowDialog see OK and know the public
                // fields are filled.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Connection failed:\r\n\r\n{ex.Message}\r\n\r\nTips:\r\n• Make sure you copied the full authorization code\r\n• The code can only be used once — click Step 2 again to get a new one\r\n• Make sure App Key and App Secret are correct",
                    "Connection Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
            finally
            {
                // This also runs after Close on the success path, so the button text is always
                // restored.
                this.btnConnect.Enabled = true;
                this.btnConnect.Text = "Step 4:  Connect to Dropbox";
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closes without setting DialogResult to OK, so callers should not read the public
            // fields.
            this.Close();
        }
    }
}
