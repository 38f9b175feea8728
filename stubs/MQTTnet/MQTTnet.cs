// Stand-in for the MQTTnet library and its managed-client extension, which are not served for
// .NET Framework 4.8 here. It holds only the members that localMQTT calls and speaks real
// MQTT 3.1.1 over TCP to a real broker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel { AtMostOnce = 0, AtLeastOnce = 1, ExactlyOnce = 2 }
}

namespace MQTTnet.Client
{
    public interface IMqttClientCredentials
    {
        string Username { get; }
        string Password { get; }
    }

    public class MqttClientTcpOptions
    {
        public string Server { get; set; }
        public int Port { get; set; } = 1883;
    }

    public class MqttClientOptions
    {
        /// <summary>
        /// ClientId defaults to an empty string in this stub, whereas MQTTnet's MqttClientOptions
        /// gives each new instance a fresh GUID string.
        /// </summary>
        public string ClientId { get; set; } = "";
        public IMqttClientCredentials Credentials { get; set; }
        public MqttClientTcpOptions ChannelOptions { get; set; }
        public bool CleanSession { get; set; } = true;
        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
    }
}

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessage ApplicationMessage { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        readonly MqttApplicationMessage _Message = new MqttApplicationMessage { Payload = new byte[0] };
        public MqttApplicationMessageBuilder WithTopic(string topic) { this._Message.Topic = topic; return this; }
        public MqttApplicationMessageBuilder WithPayload(byte[] payload) { this._Message.Payload = payload; return this; }
        public MqttApplicationMessageBuilder WithAtLeastOnceQoS() { this._Message.QualityOfServiceLevel = MqttQualityOfServiceLevel.AtLeastOnce; return this; }
        public MqttApplicationMessage Build() { return this._Message; }
    }

    public class TopicFilter
    {
        public string Topic { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class TopicFilterBuilder
    {
        readonly TopicFilter _Filter = new TopicFilter();
        public TopicFilterBuilder WithTopic(string topic) { this._Filter.Topic = topic; return this; }
        public TopicFilterBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel qos) { this._Filter.QualityOfServiceLevel = qos; return this; }
        public TopicFilter Build() { return this._Filter; }
    }

    public class MqttFactory
    {
        public IManagedMqttClient CreateManagedMqttClient() { return new ManagedMqttClient(); }
    }
}

namespace MQTTnet.Extensions.ManagedClient
{
    public interface IManagedMqttClientOptions
    {
        MqttClientOptions ClientOptions { get; }
        TimeSpan AutoReconnectDelay { get; }
    }

    public class ManagedMqttClientOptions : IManagedMqttClientOptions
    {
        public MqttClientOptions ClientOptions { get; set; }
        public TimeSpan AutoReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
    }

    public interface IManagedMqttClient
    {
        event EventHandler<MqttApplicationMessageReceivedEventArgs> ApplicationMessageReceived;
        event EventHandler Connected;
        event EventHandler Disconnected;
        bool IsConnected { get; }
        bool IsStarted { get; }
        Task StartAsync(IManagedMqttClientOptions options);
        Task StopAsync();
        Task SubscribeAsync(TopicFilter topicFilter);
        Task PublishAsync(Func<MqttApplicationMessageBuilder, MqttApplicationMessageBuilder> builder);
    }

    /// <summary>
    /// Keeps one MQTT connection open while started: connects, reads packets on a background
    /// loop, pings within the keep-alive period and connects again after AutoReconnectDelay when
    /// the connection is lost. Packets sent while not connected go out on the next connection.
    /// </summary>
    public class ManagedMqttClient : IManagedMqttClient
    {
        readonly object _Sync = new object();
        readonly List<byte[]> _Pending = new List<byte[]>();
        IManagedMqttClientOptions _Options;
        CancellationTokenSource _Stop;
        Task _Loop;
        TcpClient _Tcp;
        Stream _Stream;
        ushort _PacketId;

        public event EventHandler<MqttApplicationMessageReceivedEventArgs> ApplicationMessageReceived;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public bool IsConnected { get; private set; }
        public bool IsStarted { get { return this._Stop != null; } }

        /// <summary>
        /// A second StartAsync while started is silently ignored here, whereas MQTTnet's managed
        /// client throws InvalidOperationException because it is already started. Null options are
        /// not checked either.
        /// </summary>
        public Task StartAsync(IManagedMqttClientOptions options)
        {
            lock (this._Sync)
            {
                if (this._Stop == null)
                {
                    this._Options = options;
                    this._Stop = new CancellationTokenSource();
                    CancellationToken token = this._Stop.Token;
                    this._Loop = Task.Factory.StartNew(() => this.Run(token), TaskCreationOptions.LongRunning);
                }
            }
            return Task.FromResult(0);
        }

        public Task StopAsync()
        {
            CancellationTokenSource stop;
            Task loop;
            lock (this._Sync)
            {
                stop = this._Stop;
                loop = this._Loop;
                if (stop == null) return Task.FromResult(0);
                this._Stop = null;
                stop.Cancel();
                if (this.IsConnected) this.Send(new byte[] { 0xE0, 0 });
                this.Close();
            }
            loop.Wait();
            this.Disconnected?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(0);
        }

        /// <summary>
        /// The SUBSCRIBE is sent once, on the current or next connection, and is not remembered.
        /// After a reconnect this stub does not subscribe again, whereas MQTTnet's managed client
        /// keeps its subscriptions and renews them on each new connection.
        /// </summary>
        public Task SubscribeAsync(TopicFilter topicFilter)
        {
            MemoryStream body = new MemoryStream();
            this.WriteId(body);
            WriteString(body, topicFilter.Topic);
            body.WriteByte((byte)topicFilter.QualityOfServiceLevel);
            this.Queue(Packet(0x82, body));
            return Task.FromResult(0);
        }

        public Task PublishAsync(Func<MqttApplicationMessageBuilder, MqttApplicationMessageBuilder> builder)
        {
            MqttApplicationMessage message = builder(new MqttApplicationMessageBuilder()).Build();
            int qos = (int)message.QualityOfServiceLevel;
            MemoryStream body = new MemoryStream();
            WriteString(body, message.Topic);
            if (qos > 0) this.WriteId(body);
            body.Write(message.Payload, 0, message.Payload.Length);
            this.Queue(Packet((byte)(0x30 | qos << 1), body));
            return Task.FromResult(0);
        }

        void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                Timer ping = null;
                try
                {
                    this.Open(token);
                    int keepAlive = (int)this._Options.ClientOptions.KeepAlivePeriod.TotalMilliseconds;
                    if (keepAlive > 0)
                        ping = new Timer(_ => this.Queue(new byte[] { 0xC0, 0 }), null, keepAlive / 2, keepAlive / 2);
                    this.Connected?.Invoke(this, EventArgs.Empty);
                    while (true) this.Receive();
                }
                catch (Exception) { }
                if (ping != null) ping.Dispose();
                bool wasConnected;
                lock (this._Sync)
                {
                    wasConnected = this.IsConnected;
                    this.Close();
                }
                if (token.IsCancellationRequested) break;
                if (wasConnected) this.Disconnected?.Invoke(this, EventArgs.Empty);
                token.WaitHandle.WaitOne(this._Options.AutoReconnectDelay);
            }
        }

        /// <summary>Opens the TCP connection, sends CONNECT and waits for a CONNACK that accepts.</summary>
        void Open(CancellationToken token)
        {
            MqttClientOptions options = this._Options.ClientOptions;
            MemoryStream body = new MemoryStream();
            WriteString(body, "MQTT");
            body.WriteByte(4);
            string user = options.Credentials?.Username, pass = options.Credentials?.Password;
            bool withUser = !string.IsNullOrEmpty(user), withPass = withUser && !string.IsNullOrEmpty(pass);
            body.WriteByte((byte)((withUser ? 0x80 : 0) | (withPass ? 0x40 : 0) | (options.CleanSession ? 0x02 : 0)));
            int keepAlive = (int)options.KeepAlivePeriod.TotalSeconds;
            body.WriteByte((byte)(keepAlive >> 8));
            body.WriteByte((byte)keepAlive);
            WriteString(body, options.ClientId ?? "");
            if (withUser) WriteString(body, user);
            if (withPass) WriteString(body, pass);
            TcpClient tcp = new TcpClient();
            lock (this._Sync)
            {
                if (token.IsCancellationRequested) throw new OperationCanceledException();
                this._Tcp = tcp;
            }
            tcp.Connect(options.ChannelOptions.Server, options.ChannelOptions.Port);
            this._Stream = tcp.GetStream();
            byte[] connect = Packet(0x10, body);
            this._Stream.Write(connect, 0, connect.Length);
            byte[] connack = ReadExactly(this._Stream, 4);
            if (connack[0] != 0x20 || connack[3] != 0)
                throw new IOException("Connection refused, return code " + connack[3]);
            lock (this._Sync)
            {
                this.IsConnected = true;
                foreach (byte[] packet in this._Pending) this.Send(packet);
                this._Pending.Clear();
            }
        }

        /// <summary>Reads one packet; a PUBLISH is handed to ApplicationMessageReceived.</summary>
        void Receive()
        {
            int header = ReadExactly(this._Stream, 1)[0];
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                int digit = ReadExactly(this._Stream, 1)[0];
                length |= (digit & 0x7F) << shift;
                if ((digit & 0x80) == 0) break;
            }
            byte[] body = ReadExactly(this._Stream, length);
            if ((header & 0xF0) != 0x30) return;
            int qos = (header >> 1) & 3;
            int topicLength = body[0] << 8 | body[1];
            int start = 2 + topicLength + (qos > 0 ? 2 : 0);
            MqttApplicationMessage message = new MqttApplicationMessage
            {
                Topic = Encoding.UTF8.GetString(body, 2, topicLength),
                Payload = new byte[body.Length - start],
                QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos
            };
            Array.Copy(body, start, message.Payload, 0, message.Payload.Length);
            // Only QoS 1 is acknowledged. A QoS 2 PUBLISH gets no PUBREC here, whereas the MQTTnet
            // client completes the QoS 2 exchange. All non-PUBLISH packets, including
            // acknowledgements of this client's own publishes, are dropped above.
            if (qos == 1) this.Queue(new byte[] { 0x40, 2, body[start - 2], body[start - 1] });
            this.ApplicationMessageReceived?.Invoke(this, new MqttApplicationMessageReceivedEventArgs { ApplicationMessage = message });
        }

        void Queue(byte[] packet)
        {
            lock (this._Sync)
            {
                if (this.IsConnected) this.Send(packet);
                else this._Pending.Add(packet);
            }
        }

        /// <summary>Writes a packet while holding _Sync; a failed write closes the connection.</summary>
        void Send(byte[] packet)
        {
            try { this._Stream.Write(packet, 0, packet.Length); }
            catch (Exception) { this.Close(); }
        }

        void Close()
        {
            this.IsConnected = false;
            if (this._Tcp != null) this._Tcp.Close();
            this._Tcp = null;
        }

        void WriteId(MemoryStream body)
        {
            lock (this._Sync)
            {
                if (++this._PacketId == 0) this._PacketId = 1;
                body.WriteByte((byte)(this._PacketId >> 8));
                body.WriteByte((byte)this._PacketId);
            }
        }

        static void WriteString(MemoryStream body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.WriteByte((byte)(bytes.Length >> 8));
            body.WriteByte((byte)bytes.Length);
            body.Write(bytes, 0, bytes.Length);
        }

        static byte[] Packet(byte header, MemoryStream body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte(header);
            long length = body.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            body.WriteTo(packet);
            return packet.ToArray();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("Connection closed");
                read += n;
            }
            return buffer;
        }
    }
}
