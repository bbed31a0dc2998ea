/*
 * Windows Forms tool that installs the MM web site. The form opens prefilled with the management
 * server, SCOM version and database that ServerInfo finds, and the Install button passes every
 * field to Install. Install checks the pool account against the domain first and touches IIS only
 * if that succeeds. It then removes an existing pool and site, builds new ones, sets
 * authentication and authorization, and writes the settings last using the path CreateSite
 * returns. Its message, or the message of any exception, appears in the status label.
 */
using System;
using System.Windows.Forms;

namespace MMConfig
{
    /// <summary>
    /// The window that installs and configures the site in IIS with the values IISWork.SetConfig takes
    /// </summary>
    public class ConfigForm : Form
    {
        private readonly TextBox userBox = new TextBox();
        private readonly TextBox passwordBox = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox domainBox = new TextBox();
        private readonly TextBox msSvrBox = new TextBox();
        private readonly ComboBox versionBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox dateConfigBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Install passes this state on to SetConfig as the string "True" or "False".
        /// </summary>
        private readonly CheckBox scomAuthBox = new CheckBox { Text = "Use SCOM authentication", Checked = true, AutoSize = true };
        private readonly TextBox dbSvrBox = new TextBox();
        private readonly TextBox dbNameBox = new TextBox();
        /// <summary>
        /// A MaximumSize height of 0 sets no height limit, so long messages wrap at 460 pixels and
        /// the auto-sized form grows to fit them.
        /// </summary>
        private readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0) };

        public ConfigForm()
        {
            Text = "SCOM Maintenance Mode Scheduler Configuration";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            versionBox.Items.AddRange(new object[] { "2016", "2012" });
            // These are custom .NET date and time format strings: hh with tt is a 12-hour clock
            // with AM/PM, and HH is a 24-hour clock. The first is selected unless the user changes
            // it.
            dateConfigBox.Items.AddRange(new object[] { "MM/dd/yyyy hh:mm tt", "MM/dd/yyyy HH:mm", "dd/MM/yyyy HH:mm" });
            dateConfigBox.SelectedIndex = 0;

            var info = new ServerInfo();
            msSvrBox.Text = info.ServerFQDN;
            // Any version text that contains "2012" selects 2012; every other text selects 2016.
            versionBox.SelectedItem = info.SCOMVersion.Contains("2012") ? "2012" : "2016";
            dbSvrBox.Text = info.SCOMDBinfo.DatabaseServerName;
            dbNameBox.Text = info.SCOMDBinfo.DatabaseName;

            var installButton = new Button { Text = "Install", AutoSize = true };
            installButton.Click += InstallClick;

            // With two columns the panel places controls row by row. Each AddRow pair fills one
            // row, and an empty label keeps the check box and the button in the second column.
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
            AddRow(layout, "Pool account user:", userBox);
            AddRow(layout, "Password:", passwordBox);
            AddRow(layout, "Domain:", domainBox);
            AddRow(layout, "Management server:", msSvrBox);
            AddRow(layout, "SCOM version:", versionBox);
            AddRow(layout, "Date format:", dateConfigBox);
            AddRow(layout, "", scomAuthBox);
            AddRow(layout, "Database server:", dbSvrBox);
            AddRow(layout, "Database name:", dbNameBox);
            AddRow(layout, "", installButton);
            layout.Controls.Add(statusLabel);
            layout.SetColumnSpan(statusLabel, 2);
            Controls.Add(layout);
        }

        private static void AddRow(TableLayoutPanel layout, string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            control.Width = 260;
            layout.Controls.Add(control);
        }

        private void InstallClick(object sender, EventArgs e)
        {
            // Install runs on the UI thread, so the form does not respond until it returns. An
            // exception leaves in place whatever steps finished before it.
            try
            {
                statusLabel.Text = Install(userBox.Text, passwordBox.Text, domainBox.Text, msSvrBox.Text, (string)versionBox.SelectedItem,
                    (string)dateConfigBox.SelectedItem, scomAuthBox.Checked, dbSvrBox.Text, dbNameBox.Text);
            }
            catch (Exception ex)
            {
                statusLabel.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Checks the account, then (re)creates the pool and the site /MM, sets its authentication and authorization and writes the site's settings
        /// </summary>
        public static string Install(string user, string password, string domain, string msServer, string version, string dateConfig, bool scomAuth, string dbServer, string dbName)
        {
            if (!rocco.CheckADuser(user, password, domain))
            {
                return "The account " + domain + "\\" + user + " was refused: check the user name, password and domain.";
            }

            string done = "";
            if (IISWork.PoolExists())
            {
                IISWork.ResetWebsite();
                done = "The existing site was removed. ";
            }

            IISWork.SetAppPool("MMAPPPool", user, password);
            string path = IISWork.CreateSite("MMAPPPool");
            IISWork.SetAuth();
            IISWork.SetAuthoriz();
            IISWork.SetConfig(user, password, msServer, domain, path, version, dateConfig, scomAuth.ToString(), dbServer, dbName);

            done += "The site /MM was installed at " + path + " in the pool MMAPPPool running as " + user + ".";
            rocco.CreateEventLog(done);
            return done;
        }
    }
}
