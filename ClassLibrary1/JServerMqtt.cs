/*
 * Wraps one TLS MQTT client so callers can exchange text frames with a device through static
 * methods and shared queues. Sendserial starts a background loop, then calls vci_mqtt_load, which
 * checks the certificate files, builds and connects the client, and subscribes to the receive and
 * sync topics. Messages arriving from the broker are queued in vciRxStr by the receive handler.
 * GetFrame and VciComm dequeue them, and SendFrame and VciComm publish on the transmit topic.
 * Every method uses the single static client, so vci_mqtt_load must have succeeded before anything
 * is sent or the client is closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Exceptions;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.IO;
using System.Runtime.Versioning;





namespace ClassLibrary1
{
    public class JServerMqtt
    {
        public const string logg = "C:\\Vci\\\\vcic_log.txt";

        /// <summary>
        /// The single shared connection. vci_mqtt_load replaces it on each load, and every publish
        /// and close goes through whichever instance was created last.
        /// </summary>
        private static MqttClient client;
        private const string device_aws_id = "YOUR_DEVICE_CLIENT_ID";
        private const string IotEndpoint = "mqtt-broker.example";
        private const int BrokerPort = 8883;
        private const string Topic = "test/";

        public class WeatherForecast
        {
            public DateTimeOffset Date { get; set; }
            public int TemperatureCelsius { get; set; }
            public string Summary { get; set; }
        }


        /// <summary>
        /// Outgoing frames are published to vcitx/. The client subscribes to vcirx/ and sync/, and
        /// pub_sendmsg_sync publishes on sync/ as well.
        /// </summary>
        private const string to_device_master = "vcitx/";
        private const string to_device_canrx = "vcirx/";
        private const string to_device_sync = "sync/";
        private const string to_device_echo = "test/";

        public static int count_line = 0;
        /// <summary>
        /// vci_mqtt_load sets these flags. Sendserial clears mqtt_conectado before loading, so it
        /// reads true only after a connect in that call succeeds.
        /// </summary>
        public static bool conectado = true;
        public static bool mqtt_conectado = true;


        public static Assembly _assembly;
        public static StreamReader _textStreamReader;
        private const bool DISPLAY = false;
        public static bool Terminar { get; set; }

        public static string str_global { get; set; }



        public static bool Debug_wait
        {
            get;
            set;
        }


        /// <summary>
        /// The argument is ignored and a fixed string is returned. client must already exist, or
        /// the Disconnect call has no object to act on.
        /// </summary>
        public static string MQTTclose(string str)
        {
            client.Disconnect();
            return "1024";
        }


        public static string SendFrame(string str)
        {
            if (pub_sendmsg(str)) return "1";

            return "0";
        }



        public static string GetFrame()
        {
            // An empty queue yields a lone "\0". Otherwise the terminator is appended, so a
            // received "abc" comes back as "abc\0".
            string rx_str = "\0";

            if (vciRxStr.Count > 0)
            {
                lock (vciRxStr) rx_str = vciRxStr.Dequeue();
                rx_str += "\0";

                return rx_str;
            }
            return rx_str;
        }


        public static string VciComm(string str, ulong _timeout)
        {
            // The cast keeps only the low 32 bits, so a timeout of 4294967301 (2^32 + 5) becomes
            // 5.
            uint timeout = (uint)_timeout;
            uint t_count = 0;



            pub_sendmsg(str);

            while (vciRxStr.Count == 0)
            {
                // t_count counts 1 ms sleeps, and the test is strictly greater. With timeout 500
                // the method gives up after 501 empty checks, queues an error in vciRmsg and
                // returns the sent string unchanged.
                if (t_count > timeout)
                {
                    lock (vciRmsg) vciRmsg.Enqueue("Error: Tmeout");
                    return str;
                }
                Thread.Sleep(1);    // espear a resposta
                t_count++;
            }

            lock (vciRxStr) str = vciRxStr.Dequeue();

            return str;

        }



        /// <summary>
        /// Both queues are cleared first, so no leftover frames or errors from an earlier session
        /// are read as replies. Each call starts another background loop before connecting.
        /// </summary>
        public static string Sendserial(string str)
        {
            lock (vciRmsg) vciRmsg.Clear();
            lock (vciRxStr) vciRxStr.Clear();

            str_global = str;

            mqtt_conectado = false;

            Terminar = true;
            Thread thrdA = new Thread(new ThreadStart(task_mqtt));
            thrdA.IsBackground = true;
            thrdA.Priority = ThreadPriority.Highest;
            thrdA.Start();
            Terminar = true;

            // On success the caller gets the fixed string "2025". On failure it gets an error
            // text, and the failure is logged.
            if (vci_mqtt_load())
            {
                Thread.Sleep(1);
                str = "2025";
            }
            else
            {
                Debug_file("ATPVCI - Erro Conectar", "");
                str = "{Error: Connecte Server}";
            }

            // Cleared again after loading, so messages queued during the connect attempt are
            // dropped.
            lock (vciRmsg) vciRmsg.Clear();

            Debug_file("ATPVCI - Start", "");


            return str;
        }




        /// <summary>
        /// Runs while Terminar stays true. It takes one entry from vciRmsg per pass and sleeps at
        /// least 1 ms between passes.
        /// </summary>
        public static void task_mqtt()
        {
            int count = 0;

            while (Terminar == true)
            {
                lock (vciRmsg)
                {
                    if (vciRmsg.Count > 0)
                    {
                        vciRmsg.Dequeue();
                    }
                }

                // The post-increment compares the old value, so this block runs on the 1002nd
                // pass. It then overwrites vciRxcomm with fixed strings, builds a WeatherForecast
                // and resets count to 0.
                if (count++ > 1000)
                {
                    vciRxcomm.commfunc = "func";
                    vciRxcomm.data0 = "data0";
                    vciRxcomm.data1 = "data1";
                    vciRxcomm.data2 = "0x1234";
                    vciRxcomm.data3 = "0";
                    vciRxcomm.data4 = "hello";
                    vciRxcomm.data5 = "0";
                    vciRxcomm.data6 = "0";
                    vciRxcomm.data7 = "0";
                    vciRxcomm.data8 = "0";
                    vciRxcomm.data9 = "data9";


                    WeatherForecast forecast = new WeatherForecast();

                    forecast.Date = DateTime.Parse("2019-08-01");
                    forecast.TemperatureCelsius = 25;
                    forecast.Summary = "Hot";


                    count = 0;
                }
                Thread.Sleep(1);
            }
        }



        /// <summary>
        /// vciRxStr is filled by the receive handler and drained by GetFrame and VciComm. vciRmsg
        /// receives timeout errors, is cleared by Sendserial and is drained one entry per pass by
        /// task_mqtt.
        /// </summary>
        public static Queue<VCIServerComm> vci_PassThruReadMsgs = new Queue<VCIServerComm>();
        public static Queue<string> vciTxStr = new Queue<string>(64);
        public static Queue<string> vciRxStr = new Queue<string>(64);
        public static Queue<string> vciRmsg = new Queue<string>();
        public static Queue<string> Dmsg = new Queue<string>(32);


        private static VCIServerComm vciTxcomm = new VCIServerComm();
        private static VCIServerComm vciRxcomm = new VCIServerComm();
        private static VCIServerComm vciRxTemp = new VCIServerComm();
        public static VCIServerComm vci_send = new VCIServerComm();

        /// <summary>
        /// Holds one command name plus ten string payload slots. vciRxcomm is the instance
        /// task_mqtt fills.
        /// </summary>
        public class VCIServerComm
        {
            public string commfunc { get; set; }
            public string data0 { get; set; }
            public string data1 { get; set; }
            public string data2 { get; set; }
            public string data3 { get; set; }
            public string data4 { get; set; }
            public string data5 { get; set; }
            public string data6 { get; set; }
            public string data7 { get; set; }
            public string data8 { get; set; }
            public string data9 { get; set; }
        }


        /// <summary>
        /// Runs on the client's receive thread while callers dequeue from other threads;
        /// Queue&lt;T&gt; has no locking of its own, so every Enqueue, Dequeue and Clear on vciRxStr
        /// locks it.
        /// </summary>
        public static void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            string rx_msg = Encoding.UTF8.GetString(e.Message);

            if (rx_msg != null)
            {
                lock (vciRxStr) vciRxStr.Enqueue(rx_msg);
                // The log write happens after the lock is released, so writing to the log file
                // never holds up a caller waiting on vciRxStr.
                Debug_file("RX:", rx_msg);
            }
        }

        public static bool pub_sendmsg(string pub)
        {
            // The frame is logged before the connection check, so the log also shows frames that
            // were not sent because the client was disconnected.
            Debug_file("TX: \n", pub);

            if (client.IsConnected == true)
            {
                client.Publish(to_device_master, Encoding.UTF8.GetBytes(pub));
                return true;
            }


            return false;
        }

        public static bool pub_sendmsg_sync(string pub)
        {
            if (client.IsConnected == true)
            {
                client.Publish(to_device_sync, Encoding.UTF8.GetBytes(pub));
                return true;
            }
            return false;
        }



        public static bool vci_mqtt_load()
        {
            string certPath = "./certs/cert.pfx";


            string caPath = "./certs/root.pem";


            // Each missing path shows a message box and returns false before any client is built.
            // The certs folder is checked first, then the CA file, then the client certificate.
            if (System.IO.Directory.Exists("./certs") == false)
            {
                MessageBox.Show("PATH não exite !!!", certPath);
                return false;
            }

            if (System.IO.File.Exists(caPath) == false)
            {
                MessageBox.Show("ERROR: PATH", caPath);
                return false;
            }

            if (System.IO.File.Exists(certPath) == false)
            {
                MessageBox.Show("ERROR: PATH", certPath);
                return false;
            }


            try
            {
                X509Certificate2 cert = new X509Certificate2(certPath, "");
                X509Certificate caCert = X509Certificate.CreateFromCertFile(caPath);

                // The previous connection is closed before the field is overwritten, so two
                // sessions under the same client id are not left open.
                if (client != null && client.IsConnected) client.Disconnect();
                client = new MqttClient(IotEndpoint, BrokerPort, true, caCert, cert, MqttSslProtocols.TLSv1_2);
                client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;

                // The protocol version is set here, before Connect, because the connect handshake
                // uses it.
                client.ProtocolVersion = MqttProtocolVersion.Version_3_1;
            }
            catch (Exception e)
            {
                Debug_file("vci_mqtt_load: ", "Error accessing resources !");
            }


            try
            {
                client.Connect(device_aws_id);
                // Both subscriptions request QoS 1, at-least-once delivery, so the receive handler
                // may see the same message more than once.
                client.Subscribe(new string[] { to_device_canrx }, new byte[] { 0x01 });
                client.Subscribe(new string[] { to_device_sync }, new byte[] { 0x01 });
            }
            catch (Exception e)
            {
                Debug_file("Unable to connect to broker, trying again ...","");
                return false;
            }

            // The result comes from the client's connection state after Connect returns, rather
            // than from the absence of an exception.
            if (client.IsConnected == true)
            {
                Debug_file("IoT Conectado = sucesso","");
                conectado = true;
                mqtt_conectado = true;
                return true;
            }
            else
            {
                Debug_file("Conectado = failure, reconectar !!!", "");
                mqtt_conectado = false;
                return false;
            }


        }






        /// <summary>
        /// Reads the string two characters at a time through a 256-entry uppercase table, so "0A1F"
        /// gives {0x0A, 0x1F}. Lowercase pairs such as "0a" are not keys and throw
        /// KeyNotFoundException. An odd length makes the last Substring throw.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            Dictionary<string, byte> hexindex = new Dictionary<string, byte>();
            for (int i = 0; i <= 255; i++)
                hexindex.Add(i.ToString("X2"), (byte)i);

            List<byte> hexres = new List<byte>();
            for (int i = 0; i < str.Length; i += 2)
                hexres.Add(hexindex[str.Substring(i, 2)]);

            return hexres.ToArray();
        }

        /// <summary>
        /// Only sw equal to 2 produces output: a message box showing msg. Every other value does
        /// nothing.
        /// </summary>
        public static void PAvisos_alertas(string aviso, string msg, int sw)
        {

            if (sw == 2)
            {
                MessageBox.Show("ATPJServer Err:" + msg);
            }

        }



        private static readonly object logLock = new object();

        /// <summary>
        /// Called from the MQTT receive thread and from callers' threads alike. logLock serializes
        /// the appends so lines from different threads do not interleave.
        /// </summary>
        public static void Debug_file(string str_func, string msg)
        {
            lock (logLock)
            {
                File.AppendAllText(logg, str_func + msg + Environment.NewLine);
            }
        }





    }
}
