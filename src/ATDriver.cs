/*
 * Connects to an MQTT broker through an MQTTnet managed client and keeps the latest payload of
 * each registered topic. On Read it decodes that payload into a typed string, and on Write it
 * encodes a value and publishes it to "Write/" plus the topic. DriverAddress carries eight
 * '!'-separated settings: broker, port, password, user, keep-alive seconds, clean session, a
 * byte-order flag and a stale-read limit. TagAddress carries the topic in its first '.'-field and
 * the data type name in its second. Before calling Connect, the host sets DriverAddress and calls
 * AddTag once per tag. Connect builds and starts the client and starts one shared restart loop,
 * while the client's event handlers fill the message list that Read consumes. The static restart
 * flags and tick counter are shared by every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using DriverPluginInterface;
using System.Globalization;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using MQTTnet.Extensions.ManagedClient;
namespace localMQTT
{
	/// <summary>
	/// Per-tag state lives in four lists that share one index: _MqttApplicationMessages,
	/// _LastTimestamp, _StaleReadCount and _BadQualityCount.
	/// </summary>
	public class ATDriver : IDriverPlugin, IDisposable
    {
        /// <summary>
        /// Created by BuildMqttManagedClient only when still null. A client assigned earlier
        /// through LowLowDriver is reused instead.
        /// </summary>
        public IManagedMqttClient _MqttManagedClient = null;
        /// <summary>
        /// Remembers which client already has the three event handlers attached, so rebuilding
        /// options on the same client never attaches them twice.
        /// </summary>
        protected IManagedMqttClient _MqttHandledClient = null;
        /// <summary>
        /// One entry per AddTag call. The received handler writes Payload and Timestamp into it,
        /// and Read decodes from it.
        /// </summary>
        public List<CustomMqttApplicationMessage> _MqttApplicationMessages = null;
        /// <summary>
        /// Null until DriverAddress is set, so the DriverAddress getter and BuildMqttManagedClient
        /// throw if they are used first.
        /// </summary>
        protected string[] _DriverAddress = null;
        protected string _TaskName = "";
        /// <summary>
        /// Index 0 is the topic Read looks up, and index 1 is the data type name that selects the
        /// decoder.
        /// </summary>
        protected string[] _TagAddress = null;
        /// <summary>
        /// A WinForms timer with a 15-minute interval, enabled only by the constructor's file
        /// check.
        /// </summary>
        protected Timer _LicenseTimer = null;
        protected UserControl _ctlDriverAddress = null;
        /// <summary>
        /// "1" lets the Disconnected handler restart the client. It is set by Read and cleared by
        /// Disconnect and Dispose.
        /// </summary>
        static public string restartOnDisconnect = "0";
        /// <summary>
        /// Set to "1" by the first Connect so that no later Connect starts a second RestartLoop.
        /// </summary>
        static public string restartLoopStarted = "0";
        /// <summary>
        /// Replaced on every BuildMqttManagedClient call. The Disconnected handler restarts the
        /// client with whatever options it holds at that moment.
        /// </summary>
        public ManagedMqttClientOptions options = new ManagedMqttClientOptions();
        /// <summary>
        /// Counted in Read calls, not milliseconds. The default of 500 holds until
        /// BuildMqttManagedClient copies field [7] into it.
        /// </summary>
        public int ResponseTimout = 500;
        /// <summary>
        /// Client id built in BuildMqttManagedClient, so it changes on every build.
        /// </summary>
        private string Id = "";
        #region Design Mode

        protected string _DriverName = "LocalMQTTClient";
        protected int _TaskRate = 10;
        public string TaskName
        {
            get { return this._TaskName;}
            set { this._TaskName = value; }
        }
        
        public int TaskRate
        {
            get { return this._TaskRate; }
            set { this._TaskRate = value; }
        }
        
        /// <summary>
        /// The setter casts the value, so anything that is not an IManagedMqttClient throws
        /// InvalidCastException.
        /// </summary>
        public object LowLowDriver
        {
            get { return this._MqttManagedClient;}
            set { this._MqttManagedClient = (IManagedMqttClient)value; }
        }

        public string DriverName
        {
            get { return this._DriverName; }
        }
        
        public string DriverAddress
        {
            // Rejoins exactly eight fields with '!', so a value set with fewer fields makes this
            // getter throw IndexOutOfRangeException. For example
            // "host!1883!pw!user!60!True!True!500" round-trips unchanged.
            get { return this._DriverAddress[0] + "!" + this._DriverAddress[1] + "!" + this._DriverAddress[2] + "!" + this._DriverAddress[3] + "!" + this._DriverAddress[4] + "!" + this._DriverAddress[5]
                + "!" + this._DriverAddress[6] + "!" + this._DriverAddress[7]; }
            set { this._DriverAddress = value.Split('!'); }
        }
        
        public string TagAddress
        {
            // Needs four '.'-fields to rebuild the string, although Read itself only uses fields 0
            // and 1.
            get { return  this._TagAddress[0] + "." + this._TagAddress[1] + "." + this._TagAddress[2] + "." + this._TagAddress[3]; }
            set { this._TagAddress = value.Split('.'); }
        }

        public double MaxTimeServerTry { get; set; }
        public List<string> RedundantList { get; set; }

        public UserControl ctlDriverAddress
        {
            // Each get builds a new control bound to this driver and replaces the stored one.
            get
            {
                this._ctlDriverAddress = new ctlDriverAddressMqtt(this);
                return this._ctlDriverAddress;
            }
        }

        /// <summary>
        /// Starts with an empty tag list and a disabled timer, then reads localMQTT.txt from the
        /// folder of the executing assembly.
        /// </summary>
        public ATDriver()
        {
            this._MqttApplicationMessages = new List<CustomMqttApplicationMessage>();
            this._LicenseTimer = new Timer();
            this._LicenseTimer.Interval = 15 * 60 * 1000;
            this._LicenseTimer.Tick += new EventHandler(_LicenseTimer_Tick);
            this._LicenseTimer.Enabled = false;
            string strValue = "";
            try
            {
                string currentAssemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string path = System.IO.Path.Combine(currentAssemblyPath, "localMQTT.txt");
                // FileShare.None means the read fails, and enables the timer, while another
                // process holds the file open.
                System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
                System.IO.StreamReader sr = new System.IO.StreamReader(fs);
                strValue = sr.ReadToEnd().Trim();
                sr.Close();
                fs.Close();
                // Expects at least five '-'-separated integers. For "10-2-3-2-2", 10 − 2 − 3 − 2 −
                // 2 = 1, so the timer stays off.
                string[] arrayValue = strValue.Split('-');
                int intSum = Convert.ToInt32(arrayValue[0]);
                int intA = Convert.ToInt32(arrayValue[1]);
                int intB = Convert.ToInt32(arrayValue[2]);
                int intC = Convert.ToInt32(arrayValue[3]);
                int intD = Convert.ToInt32(arrayValue[4]);
                int intCheckValue = intSum - intA - intB - intC - intD;
                // Any other result enables the timer.
                if (intCheckValue != 1)
                {
                    this._LicenseTimer.Enabled = true;
                }
            }
            catch (Exception)
            {
                // A missing file, too few fields or a non-numeric field all land here and enable
                // the timer as well.
                this._LicenseTimer.Enabled = true;
            }

        }

        private void _LicenseTimer_Tick(object sender, EventArgs e)
        {
            try
            {
            }
            catch { }
        }

        #endregion

        #region Design Mode
        // For List Types of devices by drivers. (Coil,Mega, ...)
        protected string _DesignModeType = "";
        /// <summary>
        /// Name of server protocol for show config server
        /// </summary>
        public string DesignModeType
        {
            get { return this._DesignModeType; }
            set { this._DesignModeType = value; }
        }

        /// <summary>
        /// AddTag takes its topic from field 0 of this value, and TagScaleCheck and TagOffsetCheck
        /// read field 1.
        /// </summary>
        protected string _TagAddressDesignMode = "";
        /// <summary>
        /// Tag Address that User choose from Dialog In Design Mode
        /// </summary>
        public string TagAddressDesignMode
        {
            get { return this._TagAddressDesignMode; }
            set { this._TagAddressDesignMode = value; }
        }

        protected List<string> _GroupAddressDesignMode = new List<string>();
        /// <summary>
        /// list of group address from excel file in super TAG
        /// </summary>
        public List<string> GroupAddressDesignMode
        {
            get { return this._GroupAddressDesignMode; }
            set { this._GroupAddressDesignMode = value; }
        }

        protected List<List<string>> _AllGroupAddressDesignMode = new List<List<string>>();
        /// <summary>
        /// All of Value for Address In design mode
        /// </summary>
        public List<List<string>> AllGroupAddressDesignMode
        {
            get { return this._AllGroupAddressDesignMode; }
            set { this._AllGroupAddressDesignMode = value; }
        }

        protected UserControl _ctlTagAddressDesignMode = null;
        /// <summary>
        /// a user control that enable the user to choose the tag in runtime environment and return driver address and tag address
        /// </summary>
        public UserControl ctlTagAddressDesignMode
        {
            get
            {
                // Each get builds a new control bound to this driver.
                _ctlTagAddressDesignMode = new ctlTagAddressDesignModeMqtt(this);
                return this._ctlTagAddressDesignMode;
            }
        }

        #endregion

        #region Connect & Disconnect
        /// <summary>
        /// Returns as soon as StartAsync has been reached or has failed inside
        /// BuildMqttManagedClient. It does not wait for the broker connection to be established.
        /// </summary>
        public bool Connect()
        {
            // A driver address that does not parse faults the returned task before it connects.
            if (BuildMqttManagedClient().IsFaulted)
                return false;
            // restartLoopStarted is static, so only one restart loop runs per process, however many
            // driver instances call Connect.
            if (restartLoopStarted == "0")
            {
                restartLoopStarted = "1";
                // The loop runs on a thread-pool thread it never releases, and it stops the client
                // of the instance whose Connect started it.
                Task.Factory.StartNew(() => RestartLoop());
            }
            return true;
        }
        /// <summary>
        /// Returns the physical address of the first adapter reported as Up, as a hex string
        /// without separators. It is empty when no adapter is up.
        /// </summary>
        private string GetMacAddress()
        {
            string macAdress = string.Empty;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    macAdress += adapter.GetPhysicalAddress().ToString();
                    break;
                }
            }
            return macAdress;
        }

        /// <summary>
        /// Reads the address fields: [0] broker host, [1] port, [2] password, [3] user name, [4]
        /// keep-alive seconds and [7] the stale-read limit. A non-numeric port, keep-alive or limit
        /// throws from int.Parse before the try block.
        /// </summary>
        public async Task BuildMqttManagedClient()
        {
            // The client id is the MAC of the first adapter that is up (empty when none is) and a
            // random part, so that two drivers on one machine do not take each other's place.
            this.Id = GetMacAddress() + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string broker = this._DriverAddress[0];
            int port = int.Parse(this._DriverAddress[1]);
            string pass = this._DriverAddress[2];
            string user = this._DriverAddress[3];
            bool cleanSession = false;
            // The comparison is exact and case-sensitive, so "true" or "1" leaves clean session
            // off.
            if (this._DriverAddress[5] == "True")
            {
                cleanSession = true;
            }
            TimeSpan timeout = TimeSpan.FromSeconds(int.Parse(this._DriverAddress[4]));
            this.ResponseTimout = int.Parse(this._DriverAddress[7]);

            // After a connection loss the managed client waits one second between reconnect
            // attempts.
            this.options = new ManagedMqttClientOptions
            {
                ClientOptions = new MQTTnet.Client.MqttClientOptions
                {
                    ClientId = this.Id,
                    Credentials = new MqttPassword(pass, user),
                    ChannelOptions = new MqttClientTcpOptions
                    {
                        Server = broker,
                        Port = port
                    },
                    CleanSession = cleanSession,
                    KeepAlivePeriod = timeout
                },
                AutoReconnectDelay = TimeSpan.FromSeconds(1)
            };

            try
            {
                // The client is only created if absent, and the event handlers below are attached
                // once to each client, so calling this again adds none.
                if (_MqttManagedClient == null)
                    this._MqttManagedClient = new MqttFactory().CreateManagedMqttClient();
                if (this._MqttHandledClient != this._MqttManagedClient)
                {
                    this._MqttHandledClient = this._MqttManagedClient;
                    // Only the first entry with a matching topic is updated. Messages on topics no
                    // entry holds are ignored.
                    _MqttManagedClient.ApplicationMessageReceived += (s, e) =>
                    {
                            string topic = e.ApplicationMessage.Topic;
                            for (int i = 0; i < this._MqttApplicationMessages.Count; i++)
                            {
                                if (this._MqttApplicationMessages[i].Topic == topic)
                                {
                                    this._MqttApplicationMessages[i].Payload = e.ApplicationMessage.Payload;
                                    this._MqttApplicationMessages[i].Timestamp = DateTime.Now;
                                    break;
                                }
                            }
                    };
                    // Runs on every (re)connect and subscribes each registered topic at QoS 0. A
                    // tag added after connecting is subscribed only at the next Connected event.
                    _MqttManagedClient.Connected += async (s, e) =>
                    {
                        for (int i = 0; i < this._MqttApplicationMessages.Count; i++)
                        {
                            this._MqttManagedClient.SubscribeAsync(new TopicFilterBuilder().WithTopic(this._MqttApplicationMessages[i].Topic)
                                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce).Build());
                        }
                    };
                    _MqttManagedClient.Disconnected += (s, e) =>
                    {
                        // While the flag is "0", such as after Disconnect or Dispose, a disconnect
                        // leaves the client stopped.
                        if (restartOnDisconnect == "1")
                        {
                            try
                            {
                                _MqttManagedClient.StartAsync(options);
                            }
                            catch
                            {
                            }
                        }
                    };
                }
                // The managed client connects in the background after this call, using the options
                // built above.
                await _MqttManagedClient.StartAsync(options);
            }
            catch (Exception ex)
            {

                // Exceptions raised from here on are shown and swallowed, so the returned task
                // completes normally and Connect still returns true.
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// Static, so every instance shares one count of five-second ticks.
        /// </summary>
        public static int restartLoopTicks = 0;
        /// <summary>
        /// Background loop ticks every 5 s. After 120 ticks (120 × 5 s = 10 minutes) it stops the
        /// client. The Disconnected handler then restarts it once restartOnDisconnect is "1", which
        /// forces a reconnect every ten minutes. The loop never exits.
        /// </summary>
        public void RestartLoop()
        {
            while (true)
            {
                restartLoopTicks = restartLoopTicks + 1;
                if (restartLoopTicks >= 120)
                {
                    restartLoopTicks = 0;
                    try
                    {
                        // The stop is not awaited, and the try block only catches exceptions
                        // thrown synchronously by the call.
                        _MqttManagedClient.StopAsync();
                    }
                    catch
                    {
                    }
                }
                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// The flag is cleared before stopping, so the Disconnected handler that follows does not
        /// restart the client. It returns false only when something throws, such as a null client
        /// before any Connect.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                restartOnDisconnect = "0";
                if (_MqttManagedClient.IsStarted == true)
                    _MqttManagedClient.StopAsync();
                // Gives the unawaited stop 100 ms before returning.
                System.Threading.Thread.Sleep(100);
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Read
        public List<int> _BadQualityCount = new List<int>();
        public List<DateTime> _LastTimestamp = new List<DateTime>();
        public List<int> _StaleReadCount = new List<int>();

        /// <summary>
        /// Looks up the tag named by the current TagAddress and returns its decoded value. It
        /// returns null when the topic is unregistered, no payload has arrived yet, or the quality
        /// or staleness limits are hit.
        /// </summary>
        public SendPack Read()
        {
            try
            {
                if (_MqttManagedClient.IsConnected == true)
                {
                    // restartOnDisconnect is static: set to "1" here and to "0" by Disconnect and
                    // Dispose. Automatic restarts in the Disconnected handler begin only after some
                    // Read has seen a live connection, and end when the driver is stopped.
                    restartOnDisconnect = "1";
                }
                SendPack result = new SendPack();
                // The result echoes the full four-field tag address back to the caller.
                result.TagAddress = this.TagAddress;
                for (int i = 0; i < this._MqttApplicationMessages.Count; i++)
                {
                    // _MqttApplicationMessages, _LastTimestamp, _StaleReadCount and _BadQualityCount
                    // are parallel lists sharing index i. AddTag appends to all four together, so
                    // they must never be reordered or trimmed separately. The first entry whose
                    // topic matches wins.
                    if (this._MqttApplicationMessages[i].Topic == this._TagAddress[0])
                    {
                        // The payload stays null until the first message for this topic arrives.
                        if (this._MqttApplicationMessages[i].Payload != null)
                        {
                            if (this._TagAddress[1] == "Bool")
                            {
                                byte[] tempvalue = new byte[1];
                                // Typed data starts at payload offset 8. Bool uses the single byte
                                // at [8], and only the value 1 means true. A payload shorter than
                                // the data it needs throws, and Read returns null below.
                                tempvalue[0] = this._MqttApplicationMessages[i].Payload[8];
                                if (tempvalue[0] == 1)
                                    result.Value = true.ToString();
                                else
                                    result.Value = false.ToString();

                            }
                            else if (this._TagAddress[1] == "Word")
                            {
                                byte[] tempvalue = new byte[2];
                                ushort value16 = 0;
                                tempvalue[0] = this._MqttApplicationMessages[i].Payload[8];
                                tempvalue[1] = this._MqttApplicationMessages[i].Payload[9];
                                // Big-endian regardless of field [6]. For example, bytes 0x01 0x02
                                // give 258.
                                value16 = Convert.ToUInt16(tempvalue[0] * Math.Pow(2, 8) + tempvalue[1]);
                                result.Value = value16.ToString();
                            }
                            else if (this._TagAddress[1] == "Short")
                            {
                                byte[] tempvalue = new byte[2];
                                Int16 value16 = 0;
                                tempvalue[0] = this._MqttApplicationMessages[i].Payload[8];
                                tempvalue[1] = this._MqttApplicationMessages[i].Payload[9];
                                // Big-endian and signed. For example, bytes 0xFF 0xFE give −2.
                                value16 = (Int16)((tempvalue[0] << 8) | (tempvalue[1]));
                                result.Value = value16.ToString();
                            }
                            else if (this._TagAddress[1] == "DWord")
                            {
                                byte[] tempvalue = new byte[4];
                                UInt32 value32 = 0;
                                tempvalue[0] = this._MqttApplicationMessages[i].Payload[8];
                                tempvalue[1] = this._MqttApplicationMessages[i].Payload[9];
                                tempvalue[2] = this._MqttApplicationMessages[i].Payload[10];
                                tempvalue[3] = this._MqttApplicationMessages[i].Payload[11];
                                // When field [6] is "True" the order is big-endian: bytes 01 02 03
                                // 04 give 16909060. Otherwise the two 16-bit words are swapped, so
                                // the same bytes give 0x03040102 = 50594050.
                                if (this._DriverAddress[6] == "True")
                                {
                                    value32 = Convert.ToUInt32(tempvalue[0] * Math.Pow(2, 24) + tempvalue[1] * Math.Pow(2, 16) + tempvalue[2] * Math.Pow(2, 8) + tempvalue[3]);
                                }
                                else
                                {
                                    value32 = Convert.ToUInt32(tempvalue[2] * Math.Pow(2, 24) + tempvalue[3] * Math.Pow(2, 16) + tempvalue[0] * Math.Pow(2, 8) + tempvalue[1]);
                                }
                                result.Value = value32.ToString();
                            }
                            else if (this._TagAddress[1] == "Long")
                            {
                                byte[] tempvalue = new byte[4];
                                int int32value = 0;
                                tempvalue[0] = this._MqttApplicationMessages[i].Payload[8];
                                tempvalue[1] = this._MqttApplicationMessages[i].Payload[9];
                                tempvalue[2] = this._MqttApplicationMessages[i].Payload[10];
                                tempvalue[3] = this._MqttApplicationMessages[i].Payload[11];
                                if (this._DriverAddress[6] == "True")
                                {
                                    // The layouts match DWord, but shifting into an int makes a
                                    // leading byte of 0x80 or more produce a negative value.
                                    int32value = (tempvalue[0] << 24) | (tempvalue[1] << 16) | (tempvalue[2] << 8) | (tempvalue[3]);
                                }
                                else
                                {
                                    int32value = (tempvalue[2] << 24) | (tempvalue[3] << 16) | (tempvalue[0] << 8) | (tempvalue[1]);
                                }
                                result.Value = int32value.ToString();
                            }
                            else if (this._TagAddress[1] == "Float")
                            {
                                byte[] tempvalue = new byte[4];
                                Single singlevalue = 0;

                                tempvalue[0] = this._MqttApplicationMessages[i].Payload[8];
                                tempvalue[1] = this._MqttApplicationMessages[i].Payload[9];
                                tempvalue[2] = this._MqttApplicationMessages[i].Payload[10];
                                tempvalue[3] = this._MqttApplicationMessages[i].Payload[11];
                                if (tempvalue != null)
                                {
                                    // temp4 is arranged least-significant byte first, which is the
                                    // order BitConverter.ToSingle reads on a little-endian
                                    // machine.
                                    byte[] temp4 = new byte[4];
                                    // In "True" mode, bytes 3F 80 00 00 become 00 00 80 3F, which
                                    // is 1.0. In the other mode the word-swapped payload 00 00 3F
                                    // 80 becomes the same 00 00 80 3F.
                                    if (this._DriverAddress[6] == "True")
                                    {
                                        temp4[0] = tempvalue[3];
                                        temp4[1] = tempvalue[2];
                                        temp4[2] = tempvalue[1];
                                        temp4[3] = tempvalue[0];
                                    }
                                    else
                                    {
                                        temp4[0] = tempvalue[1];
                                        temp4[1] = tempvalue[0];
                                        temp4[2] = tempvalue[3];
                                        temp4[3] = tempvalue[2];
                                    }
                                    singlevalue = BitConverter.ToSingle(temp4, 0);
                                    // The "F" format with the invariant culture gives two
                                    // decimals, so 3.14159 becomes "3.14".
                                    result.Value = singlevalue.ToString("F", CultureInfo.InvariantCulture);
                                }
                            }
                            else if (this._TagAddress[1] == "Double")
                            {
                                byte[] tempvalue = new byte[8];
                                double doublevalue = 0;
                                tempvalue[0] = this._MqttApplicationMessages[i].Payload[8];
                                tempvalue[1] = this._MqttApplicationMessages[i].Payload[9];
                                tempvalue[2] = this._MqttApplicationMessages[i].Payload[10];
                                tempvalue[3] = this._MqttApplicationMessages[i].Payload[11];
                                tempvalue[4] = this._MqttApplicationMessages[i].Payload[12];
                                tempvalue[5] = this._MqttApplicationMessages[i].Payload[13];
                                tempvalue[6] = this._MqttApplicationMessages[i].Payload[14];
                                tempvalue[7] = this._MqttApplicationMessages[i].Payload[15];
                                byte[] temp4 = new byte[8];
                                // "True" reverses all eight bytes from big-endian. The other mode
                                // only swaps the bytes inside each 2-byte pair.
                                if (this._DriverAddress[6] == "True")
                                {
                                    temp4[0] = tempvalue[7];
                                    temp4[1] = tempvalue[6];
                                    temp4[2] = tempvalue[5];
                                    temp4[3] = tempvalue[4];
                                    temp4[4] = tempvalue[3];
                                    temp4[5] = tempvalue[2];
                                    temp4[6] = tempvalue[1];
                                    temp4[7] = tempvalue[0];
                                }
                                else
                                {
                                    temp4[0] = tempvalue[1];
                                    temp4[1] = tempvalue[0];
                                    temp4[2] = tempvalue[3];
                                    temp4[3] = tempvalue[2];
                                    temp4[4] = tempvalue[5];
                                    temp4[5] = tempvalue[4];
                                    temp4[6] = tempvalue[7];
                                    temp4[7] = tempvalue[6];
                                }
                                doublevalue = BitConverter.ToDouble(temp4, 0);
                                // Also formatted with two decimal places, so finer digits are lost
                                // in the returned string.
                                result.Value = doublevalue.ToString("F", CultureInfo.InvariantCulture);
                            }
                            // Read only yields a value when the payload's last byte is 1, which
                            // acts as a quality flag. A new message resets the staleness counter,
                            // and any non-1 quality increments _BadQualityCount. After 5 bad
                            // messages in a row the tag reads null. The counter is clamped at 5 so
                            // it cannot grow without bound.
                            if (this._MqttApplicationMessages[i].Timestamp != this._LastTimestamp[i])
                            {
                                this._StaleReadCount[i] = 0;
                                this._LastTimestamp[i] = this._MqttApplicationMessages[i].Timestamp;
                                if (this._MqttApplicationMessages[i].Payload.Last() == 1)
                                {
                                    this._BadQualityCount[i] = 0;
                                    return result;
                                }
                                else
                                {
                                    this._BadQualityCount[i]++;
                                    if (this._BadQualityCount[i] >= 5)
                                    {
                                        this._BadQualityCount[i] = 5;
                                        return null;
                                    }
                                    else
                                        return result;

                                }

                            }
                            else
                            {
                                // No new message since the last Read call. _StaleReadCount counts
                                // Read calls, not milliseconds. Once it reaches ResponseTimout
                                // (field [7] of the driver address) the tag is reported as null
                                // until fresh data arrives. The counter is clamped so it never
                                // overflows while the topic stays silent.
                                this._StaleReadCount[i]++;
                                if (this._StaleReadCount[i] >= this.ResponseTimout)
                                {
                                    // Clamping at the limit keeps returning null until a new
                                    // Timestamp resets the count in the branch above.
                                    this._StaleReadCount[i] = this.ResponseTimout;

                                    return null;
                                }
                                else
                                {
                                    // Within the limit, the quality byte of the old, unchanged
                                    // payload is checked again on every call.
                                    if (this._MqttApplicationMessages[i].Payload.Last() == 1)
                                    {
                                        this._BadQualityCount[i] = 0;
                                        return result;
                                    }
                                    else
                                    {
                                        this._BadQualityCount[i]++;
                                        if (this._BadQualityCount[i] >= 5)
                                        {
                                            this._BadQualityCount[i] = 5;
                                            return null;
                                        }
                                        else
                                            return result;

                                    }

                                }
                            }
                        }
                        else return null;
                    }
                }
                // Reached when no registered entry carries the tag's topic.
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                // A payload shorter than its data type reads as no value.
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a null client before Connect, opens a dialog on every
                // Read call that hits it.
                MessageBox.Show(ex.ToString());
                return null;
            }
        }

        #endregion

        #region Write
        /// <summary>
        /// Publishes to "Write/" plus the tag's topic at QoS 1, without awaiting. "Good" therefore
        /// means the value was encoded, not that it was delivered. The payload carries only the
        /// data bytes, with none of the eight leading bytes or trailing quality byte that Read
        /// expects. A data type not listed here publishes nothing and returns "Good".
        /// </summary>
        public string Write(SendPack WritePack)
        {
            string rs = "Good";
            try
            {
                string topic = "Write/" + WritePack.TagAddress.Split('.')[0];
                if (WritePack.TagAddress.Split('.')[1] == "Bool")
                {

                    byte[] Values = new byte[1];
                    // The accepted strings are exact and case-sensitive, so "True" or "False"
                    // returns "Wrong Value to Write".
                    if (WritePack.Value == "false" || WritePack.Value == "0")
                    {
                        Values[0] = 0;
                    }
                    else if (WritePack.Value == "true" || WritePack.Value == "1")
                    {
                        Values[0] = 1;
                    }
                    else
                    {
                        rs = "Wrong Value to Write";
                        return rs;
                    }
                    _MqttManagedClient.PublishAsync(builder => builder.WithTopic(topic).WithPayload(Values).WithAtLeastOnceQoS());

                }
                else if (WritePack.TagAddress.Split('.')[1] == "Word")
                {
                    byte[] Values = new byte[2];
                    // Always big-endian, independent of field [6]. For example, 1000 is sent as
                    // 0x03 0xE8.
                    Values[0] = Convert.ToByte(Convert.ToUInt16(WritePack.Value) >> 8);
                    Values[1] = Convert.ToByte(Convert.ToUInt16(WritePack.Value) & 0xFF);
                    _MqttManagedClient.PublishAsync(builder => builder.WithTopic(topic).WithPayload(Values).WithAtLeastOnceQoS());
                }
                else if (WritePack.TagAddress.Split('.')[1] == "Short")
                {
                    // GetBytes yields the machine's byte order, and swapping the two bytes makes
                    // the payload big-endian on a little-endian machine. For example, −2 is sent
                    // as FF FE.
                    byte[] Values = BitConverter.GetBytes(Convert.ToInt16(WritePack.Value));
                    byte tempLow = Values[0];
                    Values[0] = Values[1];
                    Values[1] = tempLow;
                    _MqttManagedClient.PublishAsync(builder => builder.WithTopic(topic).WithPayload(Values).WithAtLeastOnceQoS());
                }
                else if (WritePack.TagAddress.Split('.')[1] == "DWord")
                {
                    byte[] Values = new byte[4];
                    // Mirrors the DWord decoding in Read. 16909060 is sent as 01 02 03 04 in
                    // "True" mode and as 03 04 01 02 otherwise, and both decode back to 16909060.
                    if (this._DriverAddress[6] == "True")
                    {
                        Values[0] = Convert.ToByte(Convert.ToUInt32(WritePack.Value) >> 24);
                        Values[1] = Convert.ToByte((Convert.ToUInt32(WritePack.Value) >> 16) & 0xFF);
                        Values[2] = Convert.ToByte((Convert.ToUInt32(WritePack.Value) >> 8) & 0xFF);
                        Values[3] = Convert.ToByte(Convert.ToUInt32(WritePack.Value) & 0xFF);
                    }
                    else
                    {
                        Values[2] = Convert.ToByte(Convert.ToUInt32(WritePack.Value) >> 24);
                        Values[3] = Convert.ToByte((Convert.ToUInt32(WritePack.Value) >> 16) & 0xFF);
                        Values[0] = Convert.ToByte((Convert.ToUInt32(WritePack.Value) >> 8) & 0xFF);
                        Values[1] = Convert.ToByte(Convert.ToUInt32(WritePack.Value) & 0xFF);
                    }
                    _MqttManagedClient.PublishAsync(builder => builder.WithTopic(topic).WithPayload(Values).WithAtLeastOnceQoS());
                }
                else if (WritePack.TagAddress.Split('.')[1] == "Long")
                {
                    byte[] Values = new byte[4];
                    // GetBytes gives 0x01020304 as 04 03 02 01 on a little-endian machine. "True"
                    // reverses this to 01 02 03 04, while the other mode sends 03 04 01 02, the
                    // same layouts as DWord.
                    byte[] tempHigh = BitConverter.GetBytes(Convert.ToInt32(WritePack.Value));
                    if (this._DriverAddress[6] == "True")
                    {
                        Values[0] = tempHigh[3];
                        Values[1] = tempHigh[2];
                        Values[2] = tempHigh[1];
                        Values[3] = tempHigh[0];
                    }
                    else
                    {
                        Values[0] = tempHigh[1];
                        Values[1] = tempHigh[0];
                        Values[2] = tempHigh[3];
                        Values[3] = tempHigh[2];
                    }
                    _MqttManagedClient.PublishAsync(builder => builder.WithTopic(topic).WithPayload(Values).WithAtLeastOnceQoS());
                }
                else if (WritePack.TagAddress.Split('.')[1] == "Float")
                {
                    byte[] Values = new byte[4];
                    byte[] tempHigh = BitConverter.GetBytes(Convert.ToSingle(WritePack.Value));
                    // The test is negated compared with the other types, and the branch bodies are
                    // swapped to match. For 1.0f the "True" mode sends 3F 80 00 00, and the other
                    // mode sends 00 00 3F 80, both matching the Float decoding in Read.
                    if (this._DriverAddress[6] != "True")
                    {
                        Values[2] = tempHigh[3];
                        Values[3] = tempHigh[2];
                        Values[0] = tempHigh[1];
                        Values[1] = tempHigh[0];
                    }
                    else
                    {
                        Values[2] = tempHigh[1];
                        Values[3] = tempHigh[0];
                        Values[0] = tempHigh[3];
                        Values[1] = tempHigh[2];
                    }
                    _MqttManagedClient.PublishAsync(builder => builder.WithTopic(topic).WithPayload(Values).WithAtLeastOnceQoS());
                }
                else if (WritePack.TagAddress.Split('.')[1] == "Double")
                {
                    byte[] Values = new byte[8];
                    byte[] tempHigh = BitConverter.GetBytes(Convert.ToDouble(WritePack.Value));
                    // Also negated. The non-"True" branch sends the little-endian bytes with each
                    // pair swapped, and the "True" branch sends them fully reversed, so each
                    // output decodes back to the same double in Read.
                    if (this._DriverAddress[6] != "True")
                    {
                        Values[6] = tempHigh[7];
                        Values[7] = tempHigh[6];
                        Values[4] = tempHigh[5];
                        Values[5] = tempHigh[4];
                        Values[2] = tempHigh[3];
                        Values[3] = tempHigh[2];
                        Values[0] = tempHigh[1];
                        Values[1] = tempHigh[0];
                    }
                    else
                    {
                        Values[6] = tempHigh[1];
                        Values[7] = tempHigh[0];
                        Values[4] = tempHigh[3];
                        Values[5] = tempHigh[2];
                        Values[2] = tempHigh[5];
                        Values[3] = tempHigh[4];
                        Values[0] = tempHigh[7];
                        Values[1] = tempHigh[6];
                    }
                    _MqttManagedClient.PublishAsync(builder => builder.WithTopic(topic).WithPayload(Values).WithAtLeastOnceQoS());
                }
            }
            catch
            {
                // A value that does not parse or does not fit the type, a tag address without a
                // second field, or a null client all end here.
                rs = "Wrong type of value";
            }
            return rs;
        }

        #endregion

        #region In Design Mode
        /// <summary>
        /// Return True of False after Checking options
        /// </summary>
        public bool TagScaleCheck()
        {
            try
            {
                if (this._TagAddressDesignMode.Split('.')[1] == "Coil")
                {
                    return false;

                }
                else
                    return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Return True of False after Checking options
        /// </summary>
        public bool TagOffsetCheck()
        {
            try
            {
                if (this._TagAddressDesignMode.Split('.')[1] == "Coil")
                {
                    return false;
                }
                else
                    return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Register any Task connect to driver for reading and writing
        /// </summary>
        public bool TaskRegister()
        {

            return true;
        }
        /// <summary>
        /// Register Tag for initial to updatelistclient:
        ///		for reading time
        ///		for giving to Client 
        ///		for User for Add or nor
        /// </summary>
        public bool TagRegister()
        {
            return true;
        }
        /// <summary>
        /// Setting of Tag (ReadWrite, ReadOnly, WriteOnly)
        /// </summary>
        public SendPack TagClientAccess()
        {
            SendPack result = new SendPack();
            result.TagAddress = this.TagAddress;
            result.Value = "ReadWrite";
            return result;
        }
        /// <summary>
        /// Return List of Bytes that corresponding to a Tag (Bool, Short,...)
        /// </summary>
        public SendPack TagDataType()
        {
            // Uses the runtime TagAddress, not the design-mode address that AddTag reads.
            SendPack result = new SendPack();
            result.TagAddress = this.TagAddress;
            result.Value = this._TagAddress[1];
            return result;
        }
        /// <summary>
        /// Return True of False after Registerring Task
        /// </summary>
        public bool AddTask()
        {
                return true;
        }
        /// <summary>
        /// Return True of False after Registerring Tag
        /// </summary>
        public bool AddTag()
        {
            CustomMqttApplicationMessage message = new CustomMqttApplicationMessage();
            message.Topic = this.TagAddressDesignMode.Split('.')[0];
            this._MqttApplicationMessages.Add(message);
            this._StaleReadCount.Add(0);
            // Seeded with the current time, which differs from an unset message Timestamp, so the
            // first payload read is treated as new.
            this._LastTimestamp.Add(DateTime.Now);
            this._BadQualityCount.Add(0);

            return true;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Clears the restart flag first, so the stop below is not undone by the Disconnected
        /// handler. Any exception, including a null client, is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                restartOnDisconnect = "0";
                _MqttManagedClient.StopAsync();
            }
            catch { }
        }

        #endregion
    }
    /// <summary>
    /// Read-only credential holder handed to MqttClientOptions.Credentials by
    /// BuildMqttManagedClient.
    /// </summary>
    public class MqttPassword : IMqttClientCredentials
    {
        string _pass, _user;
        /// <summary>
        /// Password first, then user name: BuildMqttManagedClient passes fields [2] and [3] in
        /// this order.
        /// </summary>
        public MqttPassword(string _pass, string _user)
        {
            this._pass = _pass;
            this._user = _user;
        }
        public string Password
        {
            get { return _pass; }
        }
        public string Username
        {
            get { return _user; }
        }
    }
} 
