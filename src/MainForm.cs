/*
 * Keeps one HttpMessage for the whole life of the window. The URL, body, response and status
 * controls bind to its properties, and the header grid edits its RequestHeaders list, so Send
 * always acts on what is on screen. LogOn writes the returned token into the Authentication-Token
 * row of that same list, so every later Send carries it. After each send, a clone goes into the
 * history list and freezes that call while the live message keeps being edited.
 */
using System;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using TORLANEX.PublicApiDemoForm.Models;

namespace TORLANEX.PublicApiDemoForm
{
    /// <summary>
    /// The one window: composes a call on a live message, logs on for a token, sends the call and
    /// lists the calls made.
    /// </summary>
    public class MainForm : Form
    {
        private readonly HttpClient client = new HttpClient();
        /// <summary>
        /// The live message: every binding and the header grid hold this one instance, so it is
        /// changed in place and never replaced.
        /// </summary>
        private readonly HttpMessage message = new HttpMessage();
        /// <summary>
        /// A BindingList, so each added clone shows in the ListBox at once, listed by its ToString.
        /// </summary>
        private readonly BindingList<HttpMessage> history = new BindingList<HttpMessage>();
        private readonly TextBox baseUrlBox = new TextBox { Text = "http://localhost:1900/api/", Width = 220 };
        private readonly TextBox emailBox = new TextBox { Width = 160 };
        private readonly TextBox passwordBox = new TextBox { Width = 120, UseSystemPasswordChar = true };
        private readonly Label authLabel = new Label { AutoSize = true };

        public MainForm()
        {
            Text = "Public API demo";
            Width = 1000;
            Height = 800;

            var logOnButton = new Button { Text = "Log on", AutoSize = true };
            logOnButton.Click += Guarded(LogOn);
            var logOnRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            logOnRow.Controls.AddRange(new Control[]
            {
                baseUrlBox, new Label { Text = "E-mail", AutoSize = true }, emailBox,
                new Label { Text = "Password", AutoSize = true }, passwordBox, logOnButton, authLabel
            });

            var urlBox = new TextBox();
            // OnPropertyChanged writes each keystroke into the message, so Send sees the text even
            // while the box still has focus.
            Bind(urlBox, "Url", DataSourceUpdateMode.OnPropertyChanged);
            var bodyBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, AcceptsReturn = true };
            Bind(bodyBox, "RequestBody", DataSourceUpdateMode.OnPropertyChanged);
            var headersGrid = new DataGridView
            {
                DataSource = message.RequestHeaders,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            var sendButton = new Button { Text = "Send", AutoSize = true };
            sendButton.Click += Guarded(Send);
            var messagesLabel = new Label { AutoSize = true };
            Bind(messagesLabel, "Messages", DataSourceUpdateMode.Never);
            var sendRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            sendRow.Controls.AddRange(new Control[] { sendButton, messagesLabel });

            var responseBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, ReadOnly = true };
            Bind(responseBox, "Response", DataSourceUpdateMode.Never);
            var historyList = new ListBox { DataSource = history };

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows given 0 size to their content, and the rest share the leftover height as 25,
            // 20, 35 and 20 percent, which adds up to 100.
            AddRow(table, "Base URL", logOnRow, 0);
            AddRow(table, "URL", urlBox, 0);
            AddRow(table, "Body", bodyBox, 25);
            AddRow(table, "Headers", headersGrid, 20);
            AddRow(table, string.Empty, sendRow, 0);
            AddRow(table, "Response", responseBox, 35);
            AddRow(table, "History", historyList, 20);
            Controls.Add(table);
        }

        /// <summary>
        /// Binds the control's Text to one message property and re-reads it whenever that property
        /// is reported changed; the handler stays subscribed as long as the message lives.
        /// </summary>
        private void Bind(Control control, string member, DataSourceUpdateMode mode)
        {
            var binding = control.DataBindings.Add("Text", message, member, false, mode);
            // Mono's bindings don't follow PropertyChanged, so each one reads its property anew.
            message.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == member)
                {
                    binding.ReadValue();
                }
            };
        }

        private static void AddRow(TableLayoutPanel table, string caption, Control control, float percent)
        {
            table.RowStyles.Add(percent > 0 ? new RowStyle(SizeType.Percent, percent) : new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Fill;
            // Before the increment, RowCount is the index of the next free row, so the first call
            // fills row 0 and each call adds one row.
            table.Controls.Add(new Label { Text = caption, AutoSize = true }, 0, table.RowCount);
            table.Controls.Add(control, 1, table.RowCount);
            table.RowCount++;
        }

        // An exception from a button is shown, and the window stays usable.
        private static EventHandler Guarded(Action action)
        {
            return (sender, e) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }

        private void Send()
        {
            // The callback turns the body into a dynamic object and throws if the server listed an
            // error; the success flag is ignored, and a non-JSON body makes DeserializeObject
            // throw.
            CallHelper.SendHttpMessage(message, client, (body, success) =>
            {
                dynamic result = JsonConvert.DeserializeObject<ExpandoObject>(body);
                CallHelper.ThrowErrorFromResult(result);
                return result;
            });
            // Reached only if no exception left SendHttpMessage; the live message keeps changing,
            // so storing a clone keeps each entry fixed.
            history.Add(message.Clone());
        }

        private void LogOn()
        {
            var token = CallHelper.SendAuthenticationMessage(client, baseUrlBox.Text, emailBox.Text, passwordBox.Text);
            // No token means the log-on was refused: the reason is shown and the header row is
            // left unchanged.
            if (string.IsNullOrEmpty(token.Token))
            {
                authLabel.Text = token.AuthResultMessage;
                return;
            }

            // If no row has this title, First throws and Guarded shows the error, so the token is
            // not stored.
            var header = message.RequestHeaders.First(h => h.HeaderTitle == "Authentication-Token");
            header.HeaderValue = token.Token;
            // ResetBindings makes the grid re-read every row, so the new token value shows even if
            // the row does not report the change itself.
            message.RequestHeaders.ResetBindings();
            authLabel.Text = $"Token expires {token.Expires}";
        }
    }
}
