/*
 * Opens the RT's own window in two stages: a modal login dialog checked through AccountService,
 * then a non-modal list of every DATA key with its value as JSON. The window and its refresh timer
 * are held in static fields, so only one data window exists at a time, and closing it stops the
 * timer.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Torrozo.Core.Account;
using Torrozo.Core.RT.DataCenter;

namespace Torrozo.Core.Backend
{
    /// <summary>
    /// The RT's own window: a login, then the RT's live data, refreshed every second.
    /// </summary>
    public static class UserLoginView
    {
        private static Form _view;
        private static Timer _timer;

        public static void Display()
        {
            // A data window that is still open is brought to the front instead of asking for a
            // login again. A window the user closed has been disposed, so the next Display asks
            // for a new login.
            if (_view != null && !_view.IsDisposed)
            {
                _view.Activate();
                return;
            }
            if (Login())
                ShowData();
        }

        private static bool Login()
        {
            var form = new Form
            {
                Text = "RT Login",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ClientSize = new Size(260, 110),
                StartPosition = FormStartPosition.CenterScreen,
            };
            using (form)
            {
                var user = new TextBox { Location = new Point(90, 10), Width = 160 };
                var password = new TextBox { Location = new Point(90, 40), Width = 160, UseSystemPasswordChar = true };
                var ok = new Button { Text = "Login", Location = new Point(175, 75), DialogResult = DialogResult.OK };
                form.Controls.Add(new Label { Text = "User", Location = new Point(10, 13), AutoSize = true });
                form.Controls.Add(user);
                form.Controls.Add(new Label { Text = "Password", Location = new Point(10, 43), AutoSize = true });
                form.Controls.Add(password);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                // Each wrong attempt shows the warning and reopens the same dialog with the typed
                // text kept. Cancelling or closing the dialog ends the loop and returns false.
                while (form.ShowDialog() == DialogResult.OK)
                {
                    if (new AccountService().Login(user.Text, password.Text))
                        return true;
                    MessageBox.Show("Wrong user name or password.", "RT Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return false;
            }
        }

        private static void ShowData()
        {
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            list.Columns.Add("Name", 260);
            list.Columns.Add("Value", 600);
            // The title uses CurrentUser, which the successful Login has just set.
            _view = new Form { Text = "RT Data - " + AccountService.CurrentUser, ClientSize = new Size(880, 560) };
            _view.Controls.Add(list);
            _timer = new Timer { Interval = 1000 };
            // The Windows Forms timer ticks on the UI thread, so the list is rebuilt directly.
            // Every tick replaces all rows, sorted by key, and a value DATA cannot read shows as
            // null.
            _timer.Tick += (s, e) =>
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var key in DATA.Keys.OrderBy(k => k))
                    list.Items.Add(new ListViewItem(new[] { key, JsonConvert.SerializeObject(DATA.Poll(key)) }));
                list.EndUpdate();
            };
            _view.FormClosed += (s, e) => StopUpdate();
            _timer.Start();
            _view.Show();
        }

        public static void StopUpdate()
        {
            _timer?.Stop();
        }
    }
}
