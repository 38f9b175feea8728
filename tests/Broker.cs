/*
 * Shared test fixture for every class in the "broker" collection. It starts a mosquitto process on
 * a loopback port the OS picks and connects one client as the device side. Tests publish tag
 * payloads through Device and collect what the driver publishes under Write/ from Written. Wait is
 * how tests synchronise with the asynchronous clients: it polls a condition every 10 ms until it
 * holds or time runs out. xUnit builds one Broker for the whole collection and calls Dispose once
 * after its last test, which stops the device client and kills mosquitto.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using Xunit;

namespace localMQTT.Tests
{
    /// <summary>
    /// Debian's mosquitto on a free loopback port, and a device client on it that publishes tag
    /// payloads and keeps what the driver writes to Write/#. The tests run one at a time: they
    /// share the driver's static fields.
    /// </summary>
    public class Broker : IDisposable
    {
        public readonly int Port;
        public readonly IManagedMqttClient Device = new MqttFactory().CreateManagedMqttClient();
        /// <summary>
        /// Filled on the client's receive thread and read or emptied by tests, so every access
        /// locks the list itself.
        /// </summary>
        public readonly List<MqttApplicationMessage> Written = new List<MqttApplicationMessage>();
        readonly Process _Mosquitto;

        public Broker()
        {
            // Port 0 asks the OS for a free port. The listener is stopped at once so mosquitto can
            // bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            this.Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            this._Mosquitto = Process.Start(new ProcessStartInfo("/usr/sbin/mosquitto", "-p " + this.Port) { UseShellExecute = false });
            // Attached before StartAsync so no message that arrives after connecting is missed.
            this.Device.ApplicationMessageReceived += (s, e) => { lock (this.Written) this.Written.Add(e.ApplicationMessage); };
            this.Device.StartAsync(new ManagedMqttClientOptions
            {
                ClientOptions = new MqttClientOptions { ClientId = "test-device", ChannelOptions = new MqttClientTcpOptions { Server = "127.0.0.1", Port = this.Port } },
                AutoReconnectDelay = TimeSpan.FromMilliseconds(100)
            });
            // Waits up to the default 10 s so the subscription below goes out on a live
            // connection.
            Wait(() => this.Device.IsConnected);
            // QoS 1 on every topic under Write/, so the driver's writes are acknowledged by this
            // client.
            this.Device.SubscribeAsync(new TopicFilterBuilder().WithTopic("Write/#").WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build());
        }

        public static bool Wait(Func<bool> condition, int milliseconds = 10000)
        {
            // The condition is checked before any sleep, so one already true costs nothing. With
            // 200 ms the loop makes about 20 checks before giving up.
            for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(10))
                if (watch.ElapsedMilliseconds > milliseconds) return false;
            return true;
        }

        public void Dispose()
        {
            this.Device.StopAsync();
            this._Mosquitto.Kill();
        }
    }

    /// <summary>
    /// Binds one Broker instance to every class marked [Collection("broker")].
    /// </summary>
    [CollectionDefinition("broker")]
    public class BrokerCollection : ICollectionFixture<Broker> { }
}
