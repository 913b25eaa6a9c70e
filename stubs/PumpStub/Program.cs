// Stand-in for a pump controller, a device this machine lacks: it answers the discovery request
// and serves the pump's web commands, so Pump-Info has a peer to run against. Not part of the program.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PumpStub
{
    /// <summary>
    /// Plays one pump: discovery replies on UDP 50505, the web commands on port 80 of its address.
    /// </summary>
    public class Program
    {
        static readonly byte[] mac = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };
        const string serial = "PS0000001";
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");

            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://" + address + ":80/");
            http.Start();
            new System.Threading.Thread(() => Serve(http)) { IsBackground = true }.Start();
            Console.WriteLine("Pump stand-in: http://" + address + "/ and UDP port 50505");

            UdpClient udp = new UdpClient(50505);
            while (true)
            {
                IPEndPoint sender = null;
                byte[] request = udp.Receive(ref sender);
                if (Encoding.ASCII.GetString(request) == "SYDRAQ")
                {
                    // SYDRA, 'A', MAC, address, serial NUL-padded to 16 bytes: 32 bytes.
                    byte[] reply = Encoding.ASCII.GetBytes("SYDRAA")
                        .Concat(mac)
                        .Concat(address.GetAddressBytes())
                        .Concat(Encoding.ASCII.GetBytes(serial.PadRight(16, '\0')))
                        .ToArray();
                    udp.Send(reply, reply.Length, sender);
                }
            }
        }

        static void Serve(HttpListener http)
        {
            while (true)
            {
                HttpListenerContext context = http.GetContext();
                string answer = Answer(context.Request.RawUrl);
                if (answer == null)
                {
                    context.Response.StatusCode = 404;
                    answer = "";
                }
                byte[] body = Encoding.ASCII.GetBytes(answer);
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Answer(string command)
        {
            long t = clock.ElapsedMilliseconds / 500;
            switch (command)
            {
                case "/!getName":
                    return "Pump stand-in";
                case "/!getCvT":
                    return "1";
                case "/!sysInfo":
                    return "1.00|TPU0001|CNV0001|PMP0001";
                case "/!getMainIndices":
                case "/!getErrStr":
                    return "";
                case "/!cDS":
                    // Indices 2, 4, 5, 20, 72, 73 in that order, raw values that change each poll.
                    string values = string.Format(CultureInfo.InvariantCulture,
                        "2:{0};4:{1};5:{2};20:{3};72:{4:0.0E+00};73:{5:0.0E+00};",
                        1500 + t % 10, 250 + t % 20, 12 + t % 5, 35 + t % 3, (1 + t % 9) * 1e-6, (1 + t % 7) * 1e-3);
                    return "0|12,0|0|" + values + "|0,1000;";
            }
            if (command.StartsWith("/!getVals="))
            {
                return command.Substring("/!getVals=".Length) + ":0";
            }
            return null;
        }
    }
}
