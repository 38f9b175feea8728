/*
 * Lets the designer name one tag by an MQTT topic and a data type from a fixed list. The
 * constructor fills the type list, preselects its first entry, and copies topic and type back out
 * of the driver's current design-mode address when that address has a dot. It then lays label,
 * box, label, list and OK in one flowing row. Only OK writes anything to the driver.
 */
using System;
using System.Windows.Forms;

namespace localMQTT
{
    /// <summary>
    /// Design-mode control that picks a tag: its MQTT topic and one of the data types that Read and
    /// Write handle. OK sets the driver's TagAddressDesignMode to "topic.type.0.0".
    /// </summary>
    public class ctlTagAddressDesignModeMqtt : UserControl
    {
        protected ATDriver _Driver = null;
        protected FlowLayoutPanel _Layout = new FlowLayoutPanel();
        protected TextBox txtTopic = new TextBox { Name = "txtTopic", Width = 160 };
        protected ComboBox cboDataType = new ComboBox { Name = "cboDataType", DropDownStyle = ComboBoxStyle.DropDownList };
        protected Button btnOK = new Button { Name = "btnOK", Text = "OK" };

        public ctlTagAddressDesignModeMqtt(ATDriver driver)
        {
            this._Driver = driver;
            // The seven types Read and Write handle. Index 0 makes Bool the choice when the driver
            // has no usable address.
            this.cboDataType.Items.AddRange(new object[] { "Bool", "Word", "Short", "DWord", "Long", "Float", "Double" });
            this.cboDataType.SelectedIndex = 0;
            // Only parts 0 and 1 are used. An address without a dot leaves an empty topic and
            // Bool.
            string[] fields = driver.TagAddressDesignMode.Split('.');
            if (fields.Length > 1)
            {
                this.txtTopic.Text = fields[0];
                // A type that is not in the list, such as "Coil", still loads the topic but keeps
                // the current choice.
                if (this.cboDataType.Items.Contains(fields[1]))
                    this.cboDataType.SelectedItem = fields[1];
            }
            this._Layout.AutoSize = true;
            this._Layout.Controls.Add(new Label { Text = "Topic", AutoSize = true });
            this._Layout.Controls.Add(this.txtTopic);
            this._Layout.Controls.Add(new Label { Text = "Data type", AutoSize = true });
            this._Layout.Controls.Add(this.cboDataType);
            this._Layout.Controls.Add(this.btnOK);
            this.btnOK.Click += new EventHandler(btnOK_Click);
            this.Controls.Add(this._Layout);
            this.AutoSize = true;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // SelectedItem is the chosen string. For example, topic "plant/pump1" with Float gives
            // "plant/pump1.Float.0.0".
            this._Driver.TagAddressDesignMode = this.txtTopic.Text + "." + this.cboDataType.SelectedItem + ".0.0";
        }
    }
}
