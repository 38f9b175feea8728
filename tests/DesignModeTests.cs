/*
 * Exercises the two design-mode controls the way a user would: it finds child controls by Name,
 * sets them, presses OK, then reads what reached the driver. Find searches the whole control tree
 * and casts its first match, so a renamed control fails with IndexOutOfRangeException. PressOK
 * hosts the control in a shown form for the click. The class joins the broker collection only so
 * it never runs alongside DriverTests.
 */
using System.Windows.Forms;
using Xunit;

namespace localMQTT.Tests
{
    [Collection("broker")]
    public class DesignModeTests
    {
        static T Find<T>(Control control, string name) where T : Control
        {
            // The true argument searches all descendants, including controls nested inside the
            // layout panels.
            return (T)control.Controls.Find(name, true)[0];
        }

        static void PressOK(UserControl control)
        {
            // PerformClick raises Click only when the button can be selected, which needs it to be
            // visible, hence a shown form.
            Form form = new Form();
            form.Controls.Add(control);
            form.Show();
            Find<Button>(control, "btnOK").PerformClick();
            // Closing a form opened with Show disposes it and the control, so each control is
            // pressed once.
            form.Close();
        }

        [Fact]
        public void DriverAddressControlShowsTheAddressAndWritesItBack()
        {
            ATDriver driver = new ATDriver();
            // Every field differs from the control's defaults, so each assertion below can only
            // pass if that field was loaded.
            driver.DriverAddress = "broker.plant!1884!secret!operator!30!False!True!50";
            UserControl control = driver.ctlDriverAddress;
            Assert.Equal("broker.plant", Find<TextBox>(control, "txtBroker").Text);
            Assert.Equal(1884, Find<NumericUpDown>(control, "numPort").Value);
            Assert.Equal("secret", Find<TextBox>(control, "txtPassword").Text);
            Assert.Equal("operator", Find<TextBox>(control, "txtUser").Text);
            Assert.Equal(30, Find<NumericUpDown>(control, "numKeepAlive").Value);
            Assert.False(Find<CheckBox>(control, "chkCleanSession").Checked);
            Assert.True(Find<CheckBox>(control, "chkByteOrder").Checked);
            Assert.Equal(50, Find<NumericUpDown>(control, "numResponseTimout").Value);

            // Password, user and keep-alive stay untouched, so the expected string also shows they
            // round-trip unchanged.
            Find<TextBox>(control, "txtBroker").Text = "127.0.0.1";
            Find<NumericUpDown>(control, "numPort").Value = 1883;
            Find<CheckBox>(control, "chkCleanSession").Checked = true;
            Find<CheckBox>(control, "chkByteOrder").Checked = false;
            Find<NumericUpDown>(control, "numResponseTimout").Value = 200;
            PressOK(control);
            Assert.Equal("127.0.0.1!1883!secret!operator!30!True!False!200", driver.DriverAddress);
        }

        [Fact]
        public void TagControlPicksTheTagThatTheDesignChecksDescribe()
        {
            ATDriver driver = new ATDriver();
            UserControl control = driver.ctlTagAddressDesignMode;
            Find<TextBox>(control, "txtTopic").Text = "plant/pump1";
            Find<ComboBox>(control, "cboDataType").SelectedItem = "Float";
            PressOK(control);
            Assert.Equal("plant/pump1.Float.0.0", driver.TagAddressDesignMode);

            // TagAddress is set before the type and access queries, as the example host does.
            driver.TagAddress = driver.TagAddressDesignMode;
            Assert.Equal("Float", driver.TagDataType().Value);
            Assert.Equal("plant/pump1.Float.0.0", driver.TagDataType().TagAddress);
            Assert.Equal("ReadWrite", driver.TagClientAccess().Value);
            Assert.True(driver.TagScaleCheck());
            Assert.True(driver.TagOffsetCheck());
            // TagAddress still holds the Float tag here, so these false results show the scale and
            // offset checks follow TagAddressDesignMode. A Coil type and an address without dots
            // both give false.
            driver.TagAddressDesignMode = "plant/coil1.Coil.0.0";
            Assert.False(driver.TagScaleCheck());
            Assert.False(driver.TagOffsetCheck());
            driver.TagAddressDesignMode = "malformed";
            Assert.False(driver.TagScaleCheck());
            Assert.False(driver.TagOffsetCheck());
        }
    }
}
