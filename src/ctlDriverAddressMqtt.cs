/*
 * Edits the driver address, the '!'-separated string that the driver parses in Connect. Field
 * order is host, port, password, user, keep-alive seconds, clean session, byte order, then the
 * number of Read calls after which a value counts as stale. The constructor reads the driver's
 * current address, or a default if that read throws, and splits it into the controls. It then
 * builds a two-column table of label and control pairs. Nothing reaches the driver until OK joins
 * the controls' values back in the same order and assigns DriverAddress.
 */
using System;
using System.Windows.Forms;

namespace localMQTT
{
    /// <summary>
    /// Design-mode control that shows the eight fields of the driver address and writes them back,
    /// joined with '!', into the driver's DriverAddress when OK is pressed.
    /// </summary>
    public class ctlDriverAddressMqtt : UserControl
    {
        /// <summary>
        /// The driver whose address is read once in the constructor and overwritten on each OK.
        /// </summary>
        protected ATDriver _Driver = null;
        protected TableLayoutPanel _Layout = new TableLayoutPanel();
        protected TextBox txtBroker = new TextBox { Name = "txtBroker" };
        /// <summary>
        /// Setting Value outside Minimum..Maximum throws ArgumentOutOfRangeException in WinForms,
        /// so a stored port of 0 or above 65535 makes the constructor throw.
        /// </summary>
        protected NumericUpDown numPort = new NumericUpDown { Name = "numPort", Minimum = 1, Maximum = 65535 };
        protected TextBox txtPassword = new TextBox { Name = "txtPassword", UseSystemPasswordChar = true };
        protected TextBox txtUser = new TextBox { Name = "txtUser" };
        /// <summary>
        /// Minimum keeps its default of 0, so the range is 0..65535 seconds, which is the 16-bit
        /// range of the keep-alive value.
        /// </summary>
        protected NumericUpDown numKeepAlive = new NumericUpDown { Name = "numKeepAlive", Maximum = 65535 };
        protected CheckBox chkCleanSession = new CheckBox { Name = "chkCleanSession", Text = "Clean session" };
        protected CheckBox chkByteOrder = new CheckBox { Name = "chkByteOrder", Text = "Big-endian (ABCD)" };
        /// <summary>
        /// At least 1 Read call; the test addresses use 3 and 100.
        /// </summary>
        protected NumericUpDown numResponseTimout = new NumericUpDown { Name = "numResponseTimout", Minimum = 1, Maximum = int.MaxValue };
        protected Button btnOK = new Button { Name = "btnOK", Text = "OK" };

        public ctlDriverAddressMqtt(ATDriver driver)
        {
            this._Driver = driver;
            // A driver with no address yet throws on DriverAddress: start from plain defaults.
            string address = "127.0.0.1!1883!!!60!True!True!100";
            try { address = driver.DriverAddress; }
            catch (Exception) { }
            // The code indexes fields 0 to 7 without a count check, so a shorter address throws
            // IndexOutOfRangeException and a non-numeric number field throws FormatException.
            string[] fields = address.Split('!');
            this.txtBroker.Text = fields[0];
            this.numPort.Value = decimal.Parse(fields[1]);
            this.txtPassword.Text = fields[2];
            this.txtUser.Text = fields[3];
            this.numKeepAlive.Value = decimal.Parse(fields[4]);
            // Only the exact text "True" ticks the box. That is what bool.ToString produces in
            // btnOK_Click, so saved addresses round-trip.
            this.chkCleanSession.Checked = fields[5] == "True";
            this.chkByteOrder.Checked = fields[6] == "True";
            this.numResponseTimout.Value = decimal.Parse(fields[7]);

            // AddRow adds a label and then a control, so with two columns each call fills one row:
            // label left, control right.
            this._Layout.ColumnCount = 2;
            this._Layout.AutoSize = true;
            this.AddRow("Broker host", this.txtBroker);
            this.AddRow("Port", this.numPort);
            this.AddRow("Password", this.txtPassword);
            this.AddRow("User", this.txtUser);
            this.AddRow("Keep-alive (s)", this.numKeepAlive);
            // The empty label keeps the check box in the right-hand column.
            this.AddRow("", this.chkCleanSession);
            this.AddRow("Byte order", this.chkByteOrder);
            this.AddRow("No data after (Read calls)", this.numResponseTimout);
            this.AddRow("", this.btnOK);
            this.btnOK.Click += new EventHandler(btnOK_Click);
            this.Controls.Add(this._Layout);
            this.AutoSize = true;
        }

        protected void AddRow(string label, Control control)
        {
            this._Layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            // Each control gets a fixed width of 160, overriding the width it was created with.
            control.Width = 160;
            this._Layout.Controls.Add(control);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            this._Driver.DriverAddress = string.Join("!", this.txtBroker.Text, this.numPort.Value, this.txtPassword.Text,
                this.txtUser.Text, this.numKeepAlive.Value, this.chkCleanSession.Checked, this.chkByteOrder.Checked,
                this.numResponseTimout.Value);
        }
    }
}
