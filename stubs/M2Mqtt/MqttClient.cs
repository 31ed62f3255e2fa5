// Stand-in for the M2Mqtt library: a small MQTT 3.1 client over TLS with a client certificate,
// with only the members that JServerMqtt calls.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Exceptions;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols { TLSv1_2 }

    public enum MqttProtocolVersion { Version_3_1 = 3 }

    public class MqttClient
    {
        private readonly string host;
        private readonly int port;
        private readonly bool secure;
        private readonly X509Certificate caCert;
        private readonly X509Certificate clientCert;
        private readonly object sendLock = new object();
        private Stream stream;
        private ushort packetId;

        public MqttProtocolVersion ProtocolVersion { get; set; }
        public bool IsConnected { get; private set; }
        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        public MqttClient(string host, int port, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols protocol)
        {
            this.host = host;
            this.port = port;
            this.secure = secure;
            this.caCert = caCert;
            this.clientCert = clientCert;
        }

        /// <summary>
        /// CONNECT with a clean session and no keep-alive; throws MqttConnectionException when the
        /// broker cannot be reached or does not accept the connection.
        /// </summary>
        public void Connect(string clientId)
        {
            try
            {
                stream = new TcpClient(host, port).GetStream();
                if (secure)
                {
                    SslStream ssl = new SslStream(stream, false, ValidateServer);
                    ssl.AuthenticateAsClient(host, new X509CertificateCollection { clientCert }, SslProtocols.Tls12, false);
                    stream = ssl;
                }
                MemoryStream body = new MemoryStream();
                WriteString(body, "MQIsdp");
                // The CONNECT sends a keep-alive of zero and never pings. M2Mqtt sends 60 seconds
                // by default and keeps the link alive with PINGREQ. Unless ProtocolVersion is set,
                // the level byte here is 0, while M2Mqtt defaults to 3.1.1.
                body.Write(new byte[] { (byte)ProtocolVersion, 0x02, 0, 0 }, 0, 4);
                WriteString(body, clientId);
                Send(0x10, body.ToArray());
                byte[] ack;
                // A refused CONNACK throws here. M2Mqtt's Connect instead returns the CONNACK
                // return code and leaves IsConnected false.
                if (ReadPacket(out ack) != 0x20 || ack[1] != 0)
                    throw new IOException("connection refused");
            }
            catch (Exception e)
            {
                if (stream != null) stream.Close();
                throw new MqttConnectionException("Unable to connect to " + host, e);
            }
            IsConnected = true;
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            MemoryStream body = new MemoryStream();
            packetId++;
            body.Write(new byte[] { (byte)(packetId >> 8), (byte)packetId }, 0, 2);
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            Send(0x82, body.ToArray());
        }

        public void Publish(string topic, byte[] message)
        {
            MemoryStream body = new MemoryStream();
            WriteString(body, topic);
            body.Write(message, 0, message.Length);
            Send(0x30, body.ToArray());
        }

        public void Disconnect()
        {
            if (IsConnected) Send(0xE0, new byte[0]);
            IsConnected = false;
            if (stream != null) stream.Close();
        }

        // Accepts the broker only when its certificate chains to the given CA certificate.
        private bool ValidateServer(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
            X509Certificate2 ca = new X509Certificate2(caCert);
            X509Chain own = new X509Chain();
            own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            own.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            own.ChainPolicy.ExtraStore.Add(ca);
            return own.Build(new X509Certificate2(certificate))
                && own.ChainElements[own.ChainElements.Count - 1].Certificate.Equals(ca);
        }

        // Raises MqttMsgPublishReceived for each PUBLISH until the connection ends.
        private void Receive()
        {
            try
            {
                while (IsConnected)
                {
                    byte[] body;
                    int type = ReadPacket(out body);
                    if ((type & 0xF0) != 0x30) continue;
                    int length = body[0] << 8 | body[1];
                    string topic = Encoding.UTF8.GetString(body, 2, length);
                    int start = 2 + length;
                    if ((type & 0x06) != 0)
                    {
                        // QoS 1 and QoS 2 publishes both get a PUBACK here. M2Mqtt answers QoS 2
                        // with PUBREC and finishes the PUBREL/PUBCOMP exchange.
                        Send(0x40, new byte[] { body[start], body[start + 1] });
                        start += 2;
                    }
                    byte[] message = new byte[body.Length - start];
                    Array.Copy(body, start, message, 0, message.Length);
                    EventHandler<MqttMsgPublishEventArgs> handler = MqttMsgPublishReceived;
                    if (handler != null) handler(this, new MqttMsgPublishEventArgs(topic, message));
                }
            }
            catch (Exception)
            {
                IsConnected = false;
            }
        }

        private int ReadPacket(out byte[] body)
        {
            int type = ReadByte();
            int length = 0;
            int shift = 0;
            int b;
            do
            {
                b = ReadByte();
                length |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            body = new byte[length];
            for (int read = 0; read < length; )
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0) throw new IOException("connection closed");
                read += n;
            }
            return type;
        }

        private int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("connection closed");
            return b;
        }

        private void Send(int type, byte[] body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte((byte)type);
            int length = body.Length;
            do
            {
                packet.WriteByte((byte)(length % 128 | (length > 127 ? 0x80 : 0)));
                length /= 128;
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            lock (sendLock)
            {
                stream.Write(packet.ToArray(), 0, (int)packet.Length);
                stream.Flush();
            }
        }

        private static void WriteString(MemoryStream body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Write(new byte[] { (byte)(bytes.Length >> 8), (byte)bytes.Length }, 0, 2);
            body.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; private set; }
        public byte[] Message { get; private set; }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Exceptions
{
    public class MqttConnectionException : Exception
    {
        public MqttConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
