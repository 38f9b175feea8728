/*
 * Runs ATDriver end to end against the shared broker. Start registers tags in the host's order,
 * connects, and blocks until the driver's subscription for the first tag is live. Send publishes
 * through Device and waits for the driver's stored message for that topic to get a new Timestamp,
 * which is how each test knows a payload has landed before calling Read. Write goes the other way
 * and picks the driver's publish out of Broker.Written. Layouts drives both the Read and Write
 * theories, so decoding and encoding must agree. xUnit builds a new instance for each test and
 * calls Dispose after it.
 */
using System;
using System.Linq;
using System.Threading;
using DriverPluginInterface;
using MQTTnet;
using Xunit;

namespace localMQTT.Tests
{
    /// <summary>
    /// The driver joined as the host joins it, against mosquitto, with the device client publishing
    /// tag payloads: 8 header bytes, the data, a last quality byte.
    /// </summary>
    [Collection("broker")]
    public class DriverTests : IDisposable
    {
        readonly Broker _Broker;
        /// <summary>
        /// Not readonly because tests replace it; Dispose only disposes the one held last.
        /// </summary>
        ATDriver driver;

        public DriverTests(Broker broker) { this._Broker = broker; }

        public void Dispose()
        {
            if (this.driver != null) this.driver.Dispose();
        }

        /// <summary>Registers the tags, connects, and waits until the first tag gets a payload.</summary>
        void Start(string byteOrder, int staleness, params string[] tags)
        {
            this.driver = new ATDriver();
            this.driver.DriverAddress = "127.0.0.1!" + this._Broker.Port + "!!!60!True!" + byteOrder + "!" + staleness;
            this.driver.TaskRegister();
            this.driver.AddTask();
            foreach (string tag in tags)
            {
                this.driver.TagRegister();
                this.driver.TagAddressDesignMode = tag;
                this.driver.AddTag();
            }
            Assert.True(this.driver.Connect());
            // The topic is everything before the first dot, so "plant/a.Word.0.0" gives "plant/a".
            this.WaitForSubscription(tags[0].Split('.')[0]);
        }

        void WaitForSubscription(string topic)
        {
            Assert.True(Broker.Wait(() => this.driver._MqttManagedClient.IsConnected));
            // First throws InvalidOperationException when no tag was registered for the topic. The
            // entry exists before any payload, which is why its Timestamp can be taken here.
            CustomMqttApplicationMessage message = this.driver._MqttApplicationMessages.First(m => m.Topic == topic);
            DateTime before = message.Timestamp;
            // Being connected does not mean subscribed: a payload published too early is lost. So
            // the probe is published again after each 200 ms without a Timestamp change, for up to
            // 10 s in all.
            Assert.True(Broker.Wait(() => { this.Publish(topic, 1, 0); return Broker.Wait(() => message.Timestamp != before, 200); }));
            // Earlier probes may still be in flight. The pause lets them land before the test
            // publishes values they would otherwise overwrite.
            Thread.Sleep(200);
        }

        void Publish(string topic, byte quality, params byte[] data)
        {
            // Eight zero header bytes, the data, then the quality byte. Data 0x12 0x34 with
            // quality 1 makes 11 bytes, sent at QoS 0 because the builder leaves the level at its
            // default.
            byte[] payload = new byte[8].Concat(data).Concat(new[] { quality }).ToArray();
            this._Broker.Device.PublishAsync(builder => builder.WithTopic(topic).WithPayload(payload));
        }

        /// <summary>Publishes a payload on the topic and waits until the driver has it.</summary>
        void Send(string topic, byte quality, params byte[] data)
        {
            // The Timestamp is captured before publishing, so the wait below only ends on this
            // payload's arrival.
            CustomMqttApplicationMessage message = this.driver._MqttApplicationMessages.First(m => m.Topic == topic);
            DateTime before = message.Timestamp;
            this.Publish(topic, quality, data);
            Assert.True(Broker.Wait(() => message.Timestamp != before));
        }

        string Read(string tag)
        {
            this.driver.TagAddress = tag;
            SendPack result = this.driver.Read();
            return result == null ? null : result.Value;
        }

        /// <summary>Writes the value and returns the bytes that arrive on Write/topic.</summary>
        byte[] Write(string tag, string value)
        {
            // The driver publishes writes under "Write/" plus the tag's topic, for example
            // "Write/plant/a".
            string topic = "Write/" + tag.Split('.')[0];
            // Write answers "Good" when it has sent the value; other answers are error texts.
            Assert.Equal("Good", this.driver.Write(new SendPack { TagAddress = tag, Value = value }));
            MqttApplicationMessage written = null;
            Assert.True(Broker.Wait(() =>
            {
                lock (this._Broker.Written) written = this._Broker.Written.FirstOrDefault(m => m.Topic == topic);
                return written != null;
            }));
            // Removed so a later Write to the same topic cannot match this message again.
            lock (this._Broker.Written) this._Broker.Written.Remove(written);
            return written.Payload;
        }

        /// <summary>For each byte-order flag: tag, value as Read gives it, and the data bytes of that value.</summary>
        public static readonly object[][] Layouts =
        {
            new object[] { "True", new[] {
                Tuple.Create("t/b.Bool.0.0", "True", new byte[] { 1 }),
                Tuple.Create("t/w.Word.0.0", "4660", new byte[] { 0x12, 0x34 }),
                Tuple.Create("t/s.Short.0.0", "-2", new byte[] { 0xFF, 0xFE }),
                Tuple.Create("t/dw.DWord.0.0", "305419896", new byte[] { 0x12, 0x34, 0x56, 0x78 }),
                Tuple.Create("t/l.Long.0.0", "-19088744", new byte[] { 0xFE, 0xDC, 0xBA, 0x98 }),
                Tuple.Create("t/f.Float.0.0", "1234.56", new byte[] { 0x44, 0x9A, 0x51, 0xEC }),
                Tuple.Create("t/d.Double.0.0", "1234.56", new byte[] { 0x40, 0x93, 0x4A, 0x3D, 0x70, 0xA3, 0xD7, 0x0A }) } },
            new object[] { "False", new[] {
                Tuple.Create("t/dw.DWord.0.0", "1450709556", new byte[] { 0x12, 0x34, 0x56, 0x78 }),
                Tuple.Create("t/l.Long.0.0", "-19088744", new byte[] { 0xBA, 0x98, 0xFE, 0xDC }),
                Tuple.Create("t/f.Float.0.0", "1234.56", new byte[] { 0x51, 0xEC, 0x44, 0x9A }),
                Tuple.Create("t/d.Double.0.0", "1234.56", new byte[] { 0xD7, 0x0A, 0x70, 0xA3, 0x4A, 0x3D, 0x40, 0x93 }) } },
        };

        [Fact]
        public void ConnectAndReadGiveEachTagItsValue()
        {
            this.Start("True", 100, "plant/a.Word.0.0", "plant/b.Short.0.0");
            this.Send("plant/a", 1, 0x12, 0x34);
            this.Send("plant/b", 1, 0xFF, 0xFE);
            // 0x12 0x34 read big-endian is 4660, and 0xFF 0xFE as a signed Short is -2.
            Assert.Equal("4660", this.Read("plant/a.Word.0.0"));
            Assert.Equal("-2", this.Read("plant/b.Short.0.0"));
        }

        [Fact]
        public void ConnectBuildsTheClientOptionsFromTheDriverAddress()
        {
            // Both clean-session values are tried. The Dispose call disposes the previous driver
            // before a new one connects.
            foreach (string cleanSession in new[] { "False", "True" })
            {
                this.Dispose();
                this.driver = new ATDriver();
                this.driver.DriverAddress = "127.0.0.1!" + this._Broker.Port + "!secret!operator!30!" + cleanSession + "!True!100";
                this.driver.Connect();
                // Field 3 of the address becomes the user name and field 2 the password.
                Assert.Equal("operator", this.driver.options.ClientOptions.Credentials.Username);
                Assert.Equal("secret", this.driver.options.ClientOptions.Credentials.Password);
                Assert.Equal(cleanSession == "True", this.driver.options.ClientOptions.CleanSession);
                Assert.Equal(TimeSpan.FromSeconds(30), this.driver.options.ClientOptions.KeepAlivePeriod);
                Assert.Equal(this._Broker.Port, this.driver.options.ClientOptions.ChannelOptions.Port);
                Assert.True(Broker.Wait(() => this.driver._MqttManagedClient.IsConnected));
            }
            // A non-numeric port makes Connect return false instead of throwing.
            Assert.False(new ATDriver { DriverAddress = "127.0.0.1!port!!!60!True!True!100" }.Connect());

            // A second driver on this machine keeps its own connection beside the first.
            ATDriver other = new ATDriver { DriverAddress = this.driver.DriverAddress };
            Assert.True(other.Connect());
            Assert.True(Broker.Wait(() => other._MqttManagedClient.IsConnected));
            // A false result from this 1.5 s wait means neither client lost its connection during
            // that time.
            Assert.False(Broker.Wait(() => !this.driver._MqttManagedClient.IsConnected || !other._MqttManagedClient.IsConnected, 1500));
            other.Dispose();
        }

        [Theory]
        [MemberData(nameof(Layouts))]
        public void ReadDecodesEachDataTypeInTheByteOrderOfTheAddress(string byteOrder, Tuple<string, string, byte[]>[] layouts)
        {
            // With the flag False, 16-bit words come in reverse order: 12 34 56 78 reads as
            // 0x56781234, which is 1450709556.
            this.Start(byteOrder, 100, layouts.Select(layout => layout.Item1).ToArray());
            foreach (Tuple<string, string, byte[]> layout in layouts)
            {
                this.Send(layout.Item1.Split('.')[0], 1, layout.Item3);
                Assert.Equal(layout.Item2, this.Read(layout.Item1));
            }
        }

        [Fact]
        public void ReadAppliesTheQualityFlagAndTheStalenessLimit()
        {
            this.Start("True", 3, "q/bad.Word.0.0", "q/stale.Word.0.0", "q/silent.Word.0.0");
            // Four bad-quality payloads in a row still read as their values. The fifth reads as
            // null, and one good payload restores reading.
            for (byte i = 1; i <= 4; i++)
            {
                this.Send("q/bad", 0, 0, i);
                Assert.Equal(i.ToString(), this.Read("q/bad.Word.0.0"));
            }
            this.Send("q/bad", 0, 0, 5);
            Assert.Null(this.Read("q/bad.Word.0.0"));
            this.Send("q/bad", 1, 0, 6);
            Assert.Equal("6", this.Read("q/bad.Word.0.0"));

            // With a limit of 3, one payload serves three Read calls and the fourth gives null.
            this.Send("q/stale", 1, 0, 7);
            Assert.Equal("7", this.Read("q/stale.Word.0.0"));
            Assert.Equal("7", this.Read("q/stale.Word.0.0"));
            Assert.Equal("7", this.Read("q/stale.Word.0.0"));
            Assert.Null(this.Read("q/stale.Word.0.0"));

            // A registered tag with no payload yet and a topic that was never registered both give
            // null.
            Assert.Null(this.Read("q/silent.Word.0.0"));
            Assert.Null(this.Read("q/never.Word.0.0"));

            // A payload too short for its data type reads as null, without stopping the caller.
            this.Send("q/silent", 1);
            string value = "unread";
            Thread reader = new Thread(() => value = this.Read("q/silent.Word.0.0")) { IsBackground = true };
            reader.Start();
            Assert.True(reader.Join(2000));
            Assert.Null(value);
        }

        [Fact]
        public void DisconnectAndDisposeStopTheClient()
        {
            this.Start("True", 100, "plant/a.Word.0.0");
            this.Send("plant/a", 1, 0, 1);
            Assert.Equal("1", this.Read("plant/a.Word.0.0"));
            // After Disconnect the client is stopped and a new publish is not seen, so Read still
            // returns the last value, "1".
            Assert.True(this.driver.Disconnect());
            Assert.False(this.driver._MqttManagedClient.IsStarted);
            this.Publish("plant/a", 1, 0, 2);
            Thread.Sleep(300);
            Assert.Equal("1", this.Read("plant/a.Word.0.0"));

            this.Start("True", 100, "plant/a.Word.0.0");
            // The probe payloads from WaitForSubscription have already reached the driver, so Read
            // has a value.
            Assert.NotNull(this.Read("plant/a.Word.0.0"));
            this.driver.Dispose();
            Assert.False(this.driver._MqttManagedClient.IsStarted);
        }

        [Fact]
        public void AStoppedClientConnectsAgainAndSubscribesOnceAReadHasSeenItConnected()
        {
            this.Start("True", 100, "plant/a.Word.0.0");
            Assert.NotNull(this.Read("plant/a.Word.0.0"));
            // Stops the client behind the driver's back. WaitForSubscription then passes only
            // after the driver has started it again and subscribed again, since a fresh probe must
            // arrive.
            this.driver._MqttManagedClient.StopAsync();
            this.WaitForSubscription("plant/a");
            this.Send("plant/a", 1, 0, 9);
            Assert.Equal("9", this.Read("plant/a.Word.0.0"));
        }

        [Fact]
        public void WriteSendsAWordBigEndianToTheWriteTopic()
        {
            this.Start("True", 100, "plant/a.Word.0.0");
            // 4660 is 0x1234, sent high byte first.
            Assert.Equal(new byte[] { 0x12, 0x34 }, this.Write("plant/a.Word.0.0", "4660"));
        }

        [Theory]
        [MemberData(nameof(Layouts))]
        public void WriteSendsEachDataTypeInTheLayoutThatReadDecodes(string byteOrder, Tuple<string, string, byte[]>[] layouts)
        {
            // Only the first tag is registered, so Write also works for tags that were never
            // added.
            this.Start(byteOrder, 100, layouts[0].Item1);
            foreach (Tuple<string, string, byte[]> layout in layouts)
                Assert.Equal(layout.Item3, this.Write(layout.Item1, layout.Item2 == "True" ? "1" : layout.Item2));
        }

        [Fact]
        public void WriteAnswersWrongValuesAndTypes()
        {
            this.Start("True", 100, "plant/a.Word.0.0");
            // An empty value gives one answer. A value outside the type's range, such as 70000 for
            // a Word, or non-numeric text gives another.
            Assert.Equal("Wrong Value to Write", this.driver.Write(new SendPack { TagAddress = "plant/b.Bool.0.0", Value = "" }));
            Assert.Equal("Wrong type of value", this.driver.Write(new SendPack { TagAddress = "plant/a.Word.0.0", Value = "70000" }));
            Assert.Equal("Wrong type of value", this.driver.Write(new SendPack { TagAddress = "plant/a.Short.0.0", Value = "abc" }));
        }
    }
}
