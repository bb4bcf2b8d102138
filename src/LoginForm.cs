/*
 * Login dialog prefilled with the given server URL, database, user name and password; after it
 * closes, the four properties read the values back from its controls. When the URL box loses
 * focus, the database list is refilled from Utils.GetBases for the URL typed. FormLayout places
 * controls by counting those already on the form: each row adds a label and a control, so half the
 * count is the row number. AddButtons must therefore come after every row, and it also sizes the
 * form and fixes its border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelneZo
{
    /// <summary>
    /// Asks for the server URL, the database, the user name and the password. The database list is
    /// read again from the server when the URL is changed.
    /// </summary>
    class LoginForm : Form
    {
        private TextBox urlTextBox = new TextBox() { Name = "urlTextBox" };
        private ComboBox databaseComboBox = new ComboBox() { Name = "databaseComboBox" };
        private TextBox userNameTextBox = new TextBox() { Name = "userNameTextBox" };
        private TextBox passwordTextBox = new TextBox() { Name = "passwordTextBox", UseSystemPasswordChar = true };

        public LoginForm(string url, string database, string[] databases, string userName, string password)
        {
            Text = "Login to PLM";
            urlTextBox.Text = url;
            // The combo box can be edited, so a database name typed in or set here may differ from
            // the listed ones.
            databaseComboBox.Items.AddRange(databases);
            databaseComboBox.Text = database;
            userNameTextBox.Text = userName;
            passwordTextBox.Text = password;
            urlTextBox.Leave += (sender, e) =>
            {
                databaseComboBox.Items.Clear();
                databaseComboBox.Items.AddRange(Utils.GetBases(urlTextBox.Text));
            };
            FormLayout.AddRow(this, "Server URL", urlTextBox);
            FormLayout.AddRow(this, "Database", databaseComboBox);
            FormLayout.AddRow(this, "User name", userNameTextBox);
            FormLayout.AddRow(this, "Password", passwordTextBox);
            FormLayout.AddButtons(this, true);
        }

        public string Url { get { return urlTextBox.Text; } }
        public string DB { get { return databaseComboBox.Text; } }
        public string UserName { get { return userNameTextBox.Text; } }
        public string Password { get { return passwordTextBox.Text; } }
    }

    /// <summary>
    /// The plain layout the plug-in's forms share: labelled rows, one under the other, and the
    /// buttons below them.
    /// </summary>
    static class FormLayout
    {
        private const int RowHeight = 28;

        public static void AddRow(Form form, string label, Control control)
        {
            // RowHeight is multiplied before the division, so with four controls already added
            // (two rows) top = 10 + 28 * 4 / 2 = 66. Controls added by other means shift every
            // later row.
            int top = 10 + RowHeight * form.Controls.Count / 2;
            form.Controls.Add(new Label() { Text = label, Location = new Point(10, top + 3), Width = 140 });
            control.Location = new Point(160, top);
            control.Width = 300;
            form.Controls.Add(control);
        }

        public static void AddButtons(Form form, bool cancel, params Button[] others)
        {
            // The buttons sit 10 pixels further below the rows; with four rows, 8 controls give 20
            // + 28 * 8 / 2 = 132.
            int top = 20 + RowHeight * form.Controls.Count / 2;
            Button okButton = new Button() { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(160, top) };
            form.Controls.Add(okButton);
            form.AcceptButton = okButton;
            // OK is at x = 160, Cancel at 250, and extra buttons start right after, 130 apart.
            int left = 250;
            if (cancel)
            {
                Button cancelButton = new Button() { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(left, top) };
                form.Controls.Add(cancelButton);
                form.CancelButton = cancelButton;
                left += 90;
            }
            foreach (Button other in others)
            {
                other.Location = new Point(left, top);
                other.Width = 120;
                form.Controls.Add(other);
                left += 130;
            }
            // The width is at least 480. With Cancel and one extra button, left ends at 250 + 90 +
            // 130 = 470, giving max(480, 480) = 480.
            form.ClientSize = new Size(Math.Max(480, left + 10), top + 40);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
