// Does the part of the SCADA host program that loads driver plug-ins, which cannot be had here:
// creates ATDriver through IDriverPlugin and sets it going as a host does.
//   example design                                 opens the two design-mode controls
//   example <driver address> <tag address>...      reads the tags, writes "<tag address> <value>" lines from stdin
using System;
using System.Windows.Forms;
using DriverPluginInterface;

namespace localMQTT
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The driver is used only through the interface, the way a plug-in host sees it.
            IDriverPlugin driver = new ATDriver();
            // Design mode needs exactly one argument, "design"; any other argument list is taken
            // as a driver address followed by tags.
            if (args.Length == 1 && args[0] == "design")
            {
                Form form = new Form { Text = "localMQTT", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
                panel.Controls.Add(driver.ctlDriverAddress);
                panel.Controls.Add(driver.ctlTagAddressDesignMode);
                form.Controls.Add(panel);
                // Application.Run blocks until the form is closed, so the values below are
                // whatever the controls left in the driver.
                Application.Run(form);
                // A driver that was never given an address throws NullReferenceException from the
                // getter; the catch reports that instead of stopping.
                try { Console.WriteLine("DriverAddress = " + driver.DriverAddress); }
                catch (NullReferenceException) { Console.WriteLine("DriverAddress: OK was not pressed"); }
                Console.WriteLine("TagAddressDesignMode = " + driver.TagAddressDesignMode);
                // Without a chosen tag there is nothing for the tag queries below to look at.
                if (driver.TagAddressDesignMode == "") return;
                // Copies the chosen tag into TagAddress before the four tag queries, the same
                // order DesignModeTests uses.
                driver.TagAddress = driver.TagAddressDesignMode;
                Console.WriteLine("TagDataType = " + driver.TagDataType().Value);
                Console.WriteLine("TagClientAccess = " + driver.TagClientAccess().Value);
                Console.WriteLine("TagScaleCheck = " + driver.TagScaleCheck());
                Console.WriteLine("TagOffsetCheck = " + driver.TagOffsetCheck());
                return;
            }

            // Same registration order as DriverTests.Start: the task first, then for each tag
            // TagRegister, its address in TagAddressDesignMode, then AddTag.
            driver.DriverAddress = args[0];
            driver.TaskRegister();
            driver.AddTask();
            for (int i = 1; i < args.Length; i++)
            {
                driver.TagRegister();
                driver.TagAddressDesignMode = args[i];
                driver.AddTag();
            }
            // Connect returns false when the address cannot be parsed, for example a non-numeric
            // port.
            if (!driver.Connect())
            {
                Console.WriteLine("Connect failed: check the driver address");
                return;
            }
            // Read and Write act on the driver's shared TagAddress, so polling, each console write
            // and the final disconnect all run under this one lock.
            object sync = new object();
            // One slot per argument, with slot 0 unused. Slots start null, so each tag prints on
            // its first poll.
            string[] last = new string[args.Length];
            // The first poll comes after TaskRate ms and repeats every TaskRate ms. A callback
            // that finds the lock held waits rather than interleaving.
            System.Threading.Timer poll = new System.Threading.Timer(_ =>
            {
                lock (sync)
                {
                    for (int i = 1; i < args.Length; i++)
                    {
                        driver.TagAddress = args[i];
                        SendPack value = driver.Read();
                        // Read gives null for a bad-quality, stale, missing or too-short value,
                        // and that prints as "bad".
                        string text = value == null ? "bad" : value.Value;
                        if (text != last[i]) Console.WriteLine(args[i] + " = " + text);
                        last[i] = text;
                    }
                }
            }, null, driver.TaskRate, driver.TaskRate);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits at the first space only, so the value may itself contain spaces. A line
                // with no space is skipped.
                string[] parts = line.Split(new[] { ' ' }, 2);
                if (parts.Length < 2) continue;
                lock (sync) Console.WriteLine("Write " + line + ": " + driver.Write(new SendPack { TagAddress = parts[0], Value = parts[1] }));
            }
            // Disposing the timer stops new polls, and taking the lock waits for a poll already
            // running before the driver disconnects.
            poll.Dispose();
            lock (sync)
            {
                driver.Disconnect();
                ((IDisposable)driver).Dispose();
            }
        }
    }
}
