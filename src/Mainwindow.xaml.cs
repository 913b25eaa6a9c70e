/*
 * Discovers pumps on the local network, lets the user pick one from a combo box, then polls it
 * over HTTP and shows its values as tiles with a coloured, flashing status. Broadcast replies
 * arrive in recv, are batched by packetParseTimer and resolved to named Device entries that feed
 * updateCombo. Choosing an entry starts connectWorker, which downloads the device's configuration
 * strings. Its completion handler builds the tiles and starts syncWorker, whose completion updates
 * the tiles and then restarts syncWorker or connectWorker, so the two form one endless loop. The
 * workers, the 3 s watchdog timers and the UI thread share _connected, ip and the downloaded reply
 * strings. FlashWindowHelper flashes the taskbar button through user32 FlashWindowEx.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SYDERA;
using Timer = System.Timers.Timer;

namespace QuaviRia
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// syncWorker runs one state poll per run and connectWorker one connection attempt; each is
        /// restarted from a completion handler rather than looping inside DoWork.
        /// </summary>
        BackgroundWorker syncWorker, connectWorker;
        /// <summary>
        /// Milliseconds left to wait before the next poll, set to 500 minus the last request's
        /// duration. A poll that took 120 ms leaves 380 ms, so polls start about every 500 ms; a
        /// slower poll makes it negative and the next poll starts at once.
        /// </summary>
        int waitCnt;

        /// <summary>
        /// Written by both workers, both watchdog timers and the selection handler; the completion
        /// handlers read it to choose which worker runs next.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// syncClient serves both the connect requests and the polls, which is why
        /// ConnectWorker_DoWork waits for syncWorker; connectClient is used only for the error text
        /// in setState.
        /// </summary>
        WebClientTimeOut syncClient, connectClient;

        private Stopwatch sw;
        SyderaDiscovery discovery;
        /// <summary>
        /// Filled from the packet timer thread and read on the UI thread; this class only adds or
        /// updates entries and never removes one.
        /// </summary>
        private ConcurrentBag<Device> devices;
        /// <summary>
        /// Points at whichever list, devList or minidevList, currently holds the tiles;
        /// syncWorker_Completed matches the reply against its item count and writes values into its
        /// items.
        /// </summary>
        private ItemsControl currentBox;
        /// <summary>
        /// discoveryTimer rebroadcasts every 15 s, cleanUpTimer redraws the combo box every 5 s and
        /// flashTimer drives the 500 ms background blink.
        /// </summary>
        private DispatcherTimer discoveryTimer, flashTimer, cleanUpTimer;
        /// <summary>
        /// Chosen by setState and read by FlashTimer_Tick: err keeps the background red, warn makes
        /// it blink.
        /// </summary>
        bool err = false, warn = false;

        private string devname = "";
        /// <summary>
        /// newip holds the address picked in the combo box; ip is the address in use and is only
        /// changed at the start of ConnectWorker_DoWork.
        /// </summary>
        private string newip = "";
        private string ip = "";
        private string webstr = "";
        /// <summary>
        /// Pipe-separated reply of !sysInfo: fields 0 to 3 fill the four info lines and an optional
        /// fifth field selects pUnitIdx.
        /// </summary>
        private string sysInfo = "";
        /// <summary>
        /// Reply of !getVals for pUnitIdx; pressureConvertor reads its second ':'-separated field
        /// as a unit code, and pressure tiles are handed it whenever it changes.
        /// </summary>
        private string pUnit = "";
        /// <summary>
        /// Raw '|'-separated reply of !cDS. It is cleared before each connect and after each
        /// processed poll, so an empty string means there is no fresh state.
        /// </summary>
        private string deviceStateString = "";

        /// <summary>
        /// 3 s watchdogs whose Elapsed handlers run on thread pool threads; each DoWork starts its
        /// own timer before its requests and stops it afterwards.
        /// </summary>
        private Timer connectTimeout, syncTimeout;
        /// <summary>
        /// Created disabled. recv arms it as a one-shot of 1000 ms and re-arms it for each newly
        /// queued packet, so it fires 1 s after the last new reply of a burst.
        /// </summary>
        private System.Threading.Timer packetParseTimer;
        private int nrDevs = 0;
        private List<SyderaDiscovery> packetList;

        /// <summary>
        /// maxHeight is the expanded height, taken once the tiles are built; minHeight is the
        /// compact height, which grows by 12 or 15 px per tile. Button_Click animates between these
        /// two values.
        /// </summary>
        private double maxHeight = 230, minHeight = 120, maximizedHeight = 420, minimizedHeight = 200;
        /// <summary>
        /// Last state code shown by setState. It starts at 99 and is set to -1 after a failed poll,
        /// so the next successful poll always refreshes the status text.
        /// </summary>
        private int oldstate = 99;

        private List<int> indices;
        /// <summary>
        /// Status text indexed by the state code taken from the !cDS reply; codes outside the array
        /// are shown as numbers.
        /// </summary>
        private string[] states = new string[]{"No Connection ", "RunIn Phase 1 ", "RunIn Phase 2 ", "              ", "RunIn Phase 3 ",
           "Error Gauge 1 ", "Error Gauge 2 ", "Warn  Gauge 1 ", "RunIn Phase 4 ", "Warn  Gauge 2 ", "Warning Pump  ", "Bearing run in", "Normal Operat.", "Run Down      ", "Run Up        ", "Ready         ", "System Error !", "Pump is Busy  "};
        /// <summary>
        /// While true, ComboBox_SelectionChanged ignores events. It starts true so that nothing
        /// connects before updateCombo has built the list for the first time.
        /// </summary>
        private bool block = true;
        /// <summary>
        /// 4005 when the device's sysInfo ends in "SMART", otherwise 33. Besides choosing the pUnit
        /// request, it changes how many poll entries syncWorker_Completed expects.
        /// </summary>
        private int pUnitIdx = 33;
        /// <summary>
        /// Counts polls so that every 20th one, about every 10 s at the 500 ms pace, also refreshes
        /// pUnit.
        /// </summary>
        private int syncCnt = 0;
        /// <summary>
        /// Reply of !getMainIndices, which defines which tiles are built and in which order.
        /// </summary>
        private string strindices = "";
        /// <summary>
        /// Wires up the workers, clients, discovery and timers, and sends the first discovery
        /// broadcast; nothing connects until the user selects a device.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // If the window hangs over the right edge of the virtual screen, a click pulls it back
            // inside instead of starting a drag.
            MouseLeftButtonDown += (d, e) =>
            {
                if (Left + Width > SystemParameters.VirtualScreenWidth)
                    Left = SystemParameters.VirtualScreenWidth - Width;
                else
                    DragMove();
            };

            packetList = new List<SyderaDiscovery>();

            version.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            syncWorker = new BackgroundWorker();
            syncWorker.WorkerSupportsCancellation = true;
            syncWorker.DoWork += syncWorker_DoWork;
            syncWorker.RunWorkerCompleted += syncWorker_Completed;
            connectWorker = new BackgroundWorker();
            connectWorker.DoWork += ConnectWorker_DoWork;
            connectWorker.RunWorkerCompleted += ConnectWorker_RunWorkerCompleted;
            connectWorker.WorkerSupportsCancellation = true;
            sw = new Stopwatch();
            syncClient = new WebClientTimeOut();
            // 2750 ms sits just under the 3000 ms watchdogs, so a slow request normally fails on
            // its own before a watchdog fires.
            syncClient.TimeOut = 2750;
            syncClient.Proxy = null;

            connectClient = new WebClientTimeOut();
            connectClient.TimeOut = 2750;
            connectClient.Proxy = null;

            //IP BROADCAST

            discovery = new SyderaDiscovery();
            devices = new ConcurrentBag<Device>();
            // Only one receive is pending at a time: recv registers the next one when it finishes.
            discovery.Receive(recv);

            discovery.SendDiscoveryPacket();

            currentBox = devList;

            discoveryTimer = new DispatcherTimer();
            discoveryTimer.Tick += DiscoveryTimer_Tick;
            discoveryTimer.Interval = new TimeSpan(0, 0, 15);
            discoveryTimer.Start();

            flashTimer = new DispatcherTimer();
            flashTimer.Tick += FlashTimer_Tick;
            flashTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);

            cleanUpTimer = new DispatcherTimer();
            cleanUpTimer.Tick += CleanUpTimer_Tick;
            cleanUpTimer.Interval = new TimeSpan(0, 0, 5);
            cleanUpTimer.Start();

            connectTimeout = new Timer(3000);
            syncTimeout = new Timer(3000);

            syncTimeout.Elapsed += SyncTimeout_Elapsed;
            connectTimeout.Elapsed += ConnectTimeout_Elapsed;

            packetParseTimer = new System.Threading.Timer(PacketParseTimer_Elapsed, null, -1, -1);
        }

        /// <summary>
        /// Runs on a thread pool thread. It asks each queued device for its name with !getName,
        /// using a 1 s timeout and falling back to the serial, then updates a known Device or adds
        /// a new one with the next devNr. The combo box is redrawn through Dispatcher.Invoke
        /// because it belongs to the UI thread.
        /// </summary>
        private void PacketParseTimer_Elapsed(object state)
        {
            Console.WriteLine("in");
            // recv adds to packetList on the receive thread, so the batch is taken out under the
            // lock, and replies that arrive while it is processed wait for the next batch.
            List<SyderaDiscovery> batch;
            lock (packetList)
            {
                batch = new List<SyderaDiscovery>(packetList);
                packetList.Clear();
            }
            foreach (SyderaDiscovery packet in batch)
            {
                if (packet != null)
                {
                    string devName = "";
                    WebClientTimeOut wcto = new WebClientTimeOut();
                    wcto.TimeOut = 1000;
                    wcto.Proxy = null;
                    try
                    {
                        // Every device in the batch costs up to 1 s here when it does not answer,
                        // so five silent devices delay the batch by about 5 s.
                        devName = wcto.DownloadString("http://" + new IPAddress(packet.ip).ToString() + "/!getName");
                    }
                    catch { }
                    syncClient.TimeOut = 2750;

                    if (devName == "")
                    {
                        // The serial is a fixed char array padded with NULs; everything from the
                        // first NUL on is dropped, so "AB12345\0\0" gives "AB12345".
                        devName = new string(packet.ser).Split('\0')[0];
                    }
                    Device newDev = new Device()
                    {
                        mac = packet.mac,
                        Serial = new string(packet.ser).Split('\0')[0],
                        Name = devName,
                        IP = new IPAddress(packet.ip).ToString()
                    };

                    // Contains relies on Device's equality, so a repeat reply updates the existing
                    // entry instead of adding a second one.
                    if (devices.Contains(newDev))
                    {
                        Console.WriteLine("already in list");
                        updateDev(newDev);
                    }
                    else
                    {
                        newDev.Status = "OK";
                        newDev.devNr = nrDevs++;
                        this.AddDevice(newDev);
                    }
                    // Invoke blocks this timer thread until the UI thread has rebuilt the combo
                    // box, once per packet.
                    this.Dispatcher.Invoke(() =>
                    {
                        this.updateCombo(devices);
                    });
                }
            }
            // A device missing from the next broadcast round stays listed until updated.
            Console.WriteLine("out");
        }
        /// <summary>
        /// Copies the new values into the stored instance, so anything that already holds that
        /// Device sees the change; Status goes back to "OK".
        /// </summary>
        private void updateDev(Device newDev)
        {
            for (int i = 0; i < devices.Count; i++)
            {
                Device knownDev = devices.ElementAt(i);
                if (knownDev.Equals(newDev))
                {
                    knownDev.Serial = newDev.Serial;
                    knownDev.Name = newDev.Name;
                    knownDev.IP = newDev.IP;
                    knownDev.Status = "OK";
                    return;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread every 5 s and redraws the combo box, so Status changes made
        /// elsewhere become visible.
        /// </summary>
        private void CleanUpTimer_Tick(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.updateCombo(devices);
            });
        }

        private void DiscoveryTimer_Tick(object sender, EventArgs e)
        {
            discovery.SendDiscoveryPacket();
        }
        /// <summary>
        /// Runs on the socket's receive thread. It keeps a datagram only if it is longer than 5
        /// bytes, its byte at offset 5 is 65, it parses from offset 5 without throwing, its serial
        /// has more than six characters with a non-NUL seventh, and its IP has 4 or 16 bytes with a
        /// non-zero first byte.
        /// </summary>
        private void recv(IAsyncResult res)
        {
            byte[] bytes = discovery.EndReceive(res);

            if (bytes != null && bytes.Length > 5 && bytes[5] == 65)
            {
                SyderaDiscovery packet = new SyderaDiscovery(true);
                bool parsed;
                try
                {
                    packet.parsePacket(bytes, 5);
                    parsed = packet.ser != null && packet.ser.Length > 6
                        && packet.ip != null && (packet.ip.Length == 4 || packet.ip.Length == 16);
                }
                catch (Exception)
                {
                    parsed = false;
                }
                if (parsed && packet.ser[6] != '\0' && packet.ip[0] != 0)
                {
                    lock (packetList)
                    {
                        // Contains uses SyderaDiscovery's equality, so a device that answers twice
                        // within one batch is queued only once.
                        if (!packetList.Contains(packet))
                        {
                            packetList.Add(packet);
                            // Moving the due time back to 1000 ms on each new packet postpones
                            // processing until the replies stop arriving.
                            packetParseTimer.Change(1000, -1);
                        }
                    }
                }
            }
            // Re-registered for rejected datagrams as well, so discovery keeps listening.
            discovery.Receive(recv);
        }
        /// <summary>
        /// Called from the packet timer thread. It overwrites a matching entry's fields, Status
        /// included, or adds the device; foreach on a ConcurrentBag enumerates a snapshot, so
        /// concurrent adds do not disturb the loop.
        /// </summary>
        public void AddDevice(Device dev)
        {
            foreach (Device d in devices)
            {
                if (d.Equals(dev))
                {
                    d.IP = dev.IP;
                    d.Name = dev.Name;
                    d.Serial = dev.Serial;
                    d.Status = dev.Status;
                    return;
                }
            }
            devices.Add(dev);
        }
        public void updateCombo(ConcurrentBag<Device> devs)
        {
            string selected = "";
            // Assigning ItemsSource and SelectedItem raises SelectionChanged; block keeps that
            // from starting a reconnect.
            block = true;
            if (comboBox.SelectedItem != null)
            {
                selected = comboBox.SelectedItem.ToString();
            }

            // A new Items collection from a throwaway ComboBox is built and then installed whole
            // as ItemsSource.
            ItemCollection com = new ComboBox().Items;

            foreach (Device dev in devs)
            {
                if (dev.Status != "Unreachable")
                {
                    com.Add(dev.Name + " - " + dev.IP);
                    if (dev.IP.Equals(ip))
                    {
                        selected = dev.Name + " - " + dev.IP;
                    }
                }
                else
                {
                    Console.WriteLine("unreachable");
                }
            }

            comboBox.ItemsSource = com;
            comboBox.SelectedItem = selected;
            block = false;
        }
        #region BackgroundWorker

        /// <summary>
        /// Runs on the UI thread after each connection attempt. On success it builds the tiles,
        /// fills the info lines and starts polling. On failure it shows the error, expands the view
        /// and starts connectWorker again at once, so retries continue until one succeeds.
        /// </summary>
        private void ConnectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_connected)
            {
                //Clear the main window
                devList.Items.Clear();
                //Default size
                this.Height = 230;
                minHeight = 120;

                //Check if new pump values
                if (strindices.Contains(':') || strindices.Contains('|'))
                {
                    strindices = strindices.Replace('|', ':');
                    indices = new List<int>();

                    string[] valString = strindices.Split(':');
                    valString = valString.Distinct().ToArray();

                    foreach (string val in valString)
                    {
                        string[] vals = val.Split(';');
                        PumpValue tmpBox = new PumpValue();

                        tmpBox.index = int.Parse(vals[0]);
                        tmpBox.Exponent = int.Parse(vals[2]);
                        tmpBox.pUnit = pUnit;
                        tmpBox.setUnit(vals[3]);
                        tmpBox.minTitle.Text = tmpBox.Title.Text = vals[1];

                        ListBoxItem elem = new ListBoxItem();
                        elem.Content = tmpBox;

                        devList.Items.Add(elem);
                        minHeight += 15;
                    }
                    // Tiles sit two to a row, 60 px per row. Convert.ToInt32 rounds half to even,
                    // so the check rounds up: 5 entries give 2.5, which becomes 2 and is then
                    // raised to 3, adding 180 px; 4 entries give exactly 2.
                    double rows = valString.Length / 2.0;
                    int rowCount = Convert.ToInt32(rows);
                    if (rowCount < rows)
                    {
                        rowCount++;
                    }
                    this.Height += rowCount * 60;
                    maxHeight = this.Height;
                }
                else
                {
                    // Without an index list, six fixed tiles are built (indices 2, 4, 5, 20, 72,
                    // 73). Every second tile adds a 60 px row, 180 px in all, and each tile adds
                    // 12 px to the compact height.
                    for (int i = 0; i < 6; i++)
                    {
                        PumpValue tmpBox = new PumpValue();
                        tmpBox.pUnit = pUnit;
                        switch (i)
                        {
                            case 0:
                                tmpBox.index = 2;
                                tmpBox.minTitle.Text = tmpBox.Title.Text = "Rotation Speed";
                                tmpBox.setUnit("Hz");
                                break;
                            case 1:
                                tmpBox.index = 4;
                                tmpBox.minTitle.Text = tmpBox.Title.Text = "Actual Power";
                                tmpBox.Exponent = -1;
                                tmpBox.setUnit("W");
                                break;
                            case 2:
                                tmpBox.index = 5;
                                tmpBox.minTitle.Text = tmpBox.Title.Text = "Motor Current";
                                tmpBox.Exponent = -1;
                                tmpBox.setUnit("A");
                                break;
                            case 3:
                                tmpBox.index = 20;
                                tmpBox.minTitle.Text = tmpBox.Title.Text = "Bearing Temp.";
                                tmpBox.setUnit("°C");
                                break;
                            case 4:
                                tmpBox.index = 72;
                                tmpBox.minTitle.Text = tmpBox.Title.Text = "Gauge 1";
                                // Only pressure tiles take the device unit from pUnit;
                                // syncWorker_Completed later updates them when pUnit changes.
                                tmpBox.pressure = true;
                                tmpBox.pUnit = pUnit;
                                tmpBox.setUnit("mbar");
                                break;
                            case 5:
                                tmpBox.index = 73;
                                tmpBox.minTitle.Text = tmpBox.Title.Text = "Gauge 2";
                                tmpBox.pressure = true;
                                tmpBox.pUnit = pUnit;
                                tmpBox.setUnit("mbar");
                                break;

                        }
                        if (i % 2 == 1)
                        {
                            this.Height += 60;
                        }
                        minHeight += 12;

                        ListBoxItem elem = new ListBoxItem();
                        elem.Content = tmpBox;

                        devList.Items.Add(elem);
                    }
                    maxHeight = this.Height;
                }

                if (sysInfo.Contains('|'))
                {
                    // NUL padding becomes spaces before the four fields are shown.
                    sysInfo = sysInfo.Replace('\0', ' ');

                    tpufw.Text = "TPU Firmware: " + sysInfo.Split('|')[0];
                    tpuser.Text = "TPU Serial: " + sysInfo.Split('|')[1];
                    convser.Text = "Converter Serial: " + sysInfo.Split('|')[2];
                    pumpser.Text = "Pump Serial: " + sysInfo.Split('|')[3];
                }

                // Cleared after use so that a later connect cannot show values from an earlier
                // device.
                webstr = "";
                sysInfo = "";

                Title = TitleTextMin.Text = TitleText.Text = devname;
                statusm.Text = conStatus.Text = "Connected";
                statusm.Foreground = conStatus.Foreground = Brushes.Green;

                // Starts the polling loop that syncWorker_Completed keeps going.
                if (!syncWorker.IsBusy)
                {
                    syncWorker.RunWorkerAsync();
                }
            }
            else
            {
                statusm.Foreground = Brushes.Red;
                conStatus.Foreground = Brushes.Red;

                TitleTextMin.Text = TitleText.Text = "Pump-Info";
                statusm.Text = conStatus.Text = "Error Connecting";

                // The sender "auto" gets past Button_Click's _connected check, so the compact view
                // is expanded even though there is no connection.
                if (MainGrid.Visibility == Visibility.Collapsed)
                    Button_Click("auto", null);

                devList.Items.Clear();
                this.Height = 230;

                // The helper holds only the Application reference, so a fresh instance is as good
                // as a kept one.
                FlashWindowHelper fwh = new FlashWindowHelper(System.Windows.Application.Current);
                fwh.StopFlashing();
                StopFlashTimer();

                comboBox.IsEnabled = true;

                if (!connectWorker.IsBusy)
                {
                    connectWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Waits for a running poll to end so the two workers do not use syncClient at the same
        /// time, then takes newip as ip. It downloads !getCvT, !sysInfo, the pUnit value and
        /// !getMainIndices in that order, and any failure leaves _connected false. If _connected is
        /// already true, no request is made and the completion handler rebuilds the tiles from the
        /// strings it already holds.
        /// </summary>
        private void ConnectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (syncWorker.IsBusy)
            {
                Thread.Sleep(10);
            }

            if (ip != newip)
            {
                ip = newip;
            }

            if (syncClient != null && !_connected)
            {
                // The 3 s watchdog overlaps the 2750 ms client timeout. If the watchdog fires, it
                // clears _connected; it restarts the worker only if the worker is idle.
                connectTimeout.Start();

                try
                {
                    deviceStateString = "";

                    webstr = syncClient.DownloadString("http://" + ip + "/!getCvT");
                    sysInfo = syncClient.DownloadString("http://" + ip + "/!sysInfo");

                    // Only a sysInfo with exactly five fields whose last field is "SMART" selects
                    // 4005.
                    if (sysInfo.Split('|').Length == 5 && sysInfo.Split('|')[4] == "SMART")
                        pUnitIdx = 4005;
                    else
                        pUnitIdx = 33;
                    // pUnit must be fetched after sysInfo, because sysInfo decides which index to
                    // request.
                    pUnit = syncClient.DownloadString("http://" + ip + "/!getVals=" + pUnitIdx);
                    strindices = syncClient.DownloadString("http://" + ip + "/!getMainIndices");
                    _connected = true;
                }
                catch (Exception)
                {
                    Console.WriteLine("no con");
                    _connected = false;
                }
                connectTimeout.Stop();
            }
        }

        /// <summary>
        /// Waits out the rest of the 500 ms pace in 10 ms steps (waitCnt 380 means 38 sleeps),
        /// times one !cDS request and works out the next wait. Every 20th poll it also refreshes
        /// pUnit. A failure clears _connected, and the completion handler then takes its error
        /// branch.
        /// </summary>
        private void syncWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (syncClient != null && _connected)
            {
                syncTimeout.Start();

                try
                {
                    while(waitCnt > 0)
                    {
                        Thread.Sleep(10);
                        waitCnt -= 10;
                    }
                    sw.Restart();

                    //Normal dev state packet
                    deviceStateString = syncClient.DownloadString("http://" + ip + "/!cDS");
                    // The elapsed time covers only the state request, not the occasional pUnit
                    // refresh that follows it.
                    waitCnt = 500 - (int)sw.ElapsedMilliseconds;

                    syncCnt++;
                    if(syncCnt % 20 == 0)
                    {
                        pUnit = syncClient.DownloadString("http://" + ip + "/!getVals=" + pUnitIdx);
                        syncCnt = 0;
                    }

                }
                catch (Exception)
                {
                    Console.WriteLine("no con sync");
                    _connected = false;
                }

                syncTimeout.Stop();
            }
        }

        /// <summary>
        /// Runs on the UI thread. The reply is split on '|': field 1 up to its first comma is the
        /// state code, field 4 is the LED pattern, and field 3, plus field 7 when there are at
        /// least 8 fields, holds ';'-separated "index:value" entries. Values are written to the
        /// tiles by position, so the entry order must match the order of the tiles built from
        /// strindices.
        /// </summary>
        private void syncWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_connected && deviceStateString != "" && deviceStateString.Split('|').Length >= 5)
            {

                string[] res = deviceStateString.Split('|');

                string led = res[4];
                string state = res[1].Split(',')[0];

                List<string> indices = new List<string>();

                if (res.Length >= 8)
                {
                    foreach (string sub in res[3].Split(';'))
                    {
                        if (sub.Length > 0)
                        {
                            indices.Add(sub);
                        }
                    }
                    foreach (string sub in res[7].Split(';'))
                    {
                        if (sub.Length > 0)
                        {
                            indices.Add(sub);
                        }
                    }
                }
                else
                {
                    foreach (string sub in res[3].Split(';'))
                    {
                        if (sub.Length > 0)
                        {
                            indices.Add(sub);
                        }
                    }
                }

                indices = indices.Distinct().ToList();

                // The entry count must match the tile count, with one extra entry for pUnitIdx
                // 4005. With 6 tiles that means 7 entries for 4005 and 6 otherwise; any other
                // count means the device's value set has changed, and the tiles are rebuilt
                // through a reconnect.
                if ((indices.Count - 1 != currentBox.Items.Count && pUnitIdx == 4005) || (indices.Count != currentBox.Items.Count && pUnitIdx != 4005))
                {
                    _connected = false;
                    // The reconnect rebuilds devList, so the compact view is expanded first, as
                    // on a connection error.
                    if (MainGrid.Visibility == Visibility.Collapsed)
                        Button_Click("auto", null);
                    if (!connectWorker.IsBusy)
                    {
                        connectWorker.RunWorkerAsync();
                    }
                    Console.WriteLine("Vals changed!");
                    return;
                }

                // With pUnitIdx 4005 the extra last index has no row and is skipped.
                for (int i = 0; i < currentBox.Items.Count; i++)
                {
                    if (indices[i].Contains(':'))
                    {
                        string[] val = indices[i].Split(':');
                        // A value may come as "value,number"; only the part before the comma
                        // reaches the tile.
                        if (val[1].Contains(','))
                        {
                            int adr = Int32.Parse(val[1].Split(',')[1]);
                            val[1] = val[1].Split(',')[0];
                        }

                        PumpValue tile = ((PumpValue)((ListBoxItem)currentBox.Items.GetItemAt(i)).Content);
                        // Once the periodic refresh changes pUnit, pressure tiles pick up the new
                        // unit before their next value.
                        if (tile.pressure && tile.pUnit != pUnit) {
                            tile.pUnit = pUnit;
                            tile.setUnit("mbar");
                        }

                        tile.setValue(val[1]);
                    }
                }
                // A watchdog may have cleared _connected since DoWork finished, in which case a
                // reconnect is started instead of the next poll.
                if (_connected)
                {
                    syncWorker.RunWorkerAsync();
                }
                else
                {
                    connectWorker.RunWorkerAsync();
                }
                deviceStateString = "";
                // Runs after the next poll has started, so its own HTTP request on the UI thread
                // overlaps that poll.
                setState(int.Parse(state), led);

            }
            else
            {
                statusm.Foreground = Brushes.Red;
                conStatus.Foreground = Brushes.Red;

                TitleTextMin.Text = TitleText.Text = "Pump-Info";
                statusm.Text = conStatus.Text = "Error Connecting";
                // Makes the next successful poll fetch the status text again even if the state
                // code has not changed.
                oldstate = -1;

                if (MainGrid.Visibility == Visibility.Collapsed)
                    Button_Click("auto", null);

                devList.Items.Clear();
                this.Height = 230;

                FlashWindowHelper fwh = new FlashWindowHelper(System.Windows.Application.Current);
                fwh.StopFlashing();
                StopFlashTimer();

                mainW.Background = new LinearGradientBrush(Color.FromArgb(255, 242, 242, 242), Color.FromArgb(255, 242, 242, 242), 0.0);

                if (!connectWorker.IsBusy)
                {
                    connectWorker.RunWorkerAsync();
                }
            }
            // Runs after every poll, successful or not, so the selection is available again after
            // the one disabled in ComboBox_SelectionChanged.
            comboBox.IsEnabled = true;
        }

        /// <summary>
        /// Parses the value in the invariant culture and returns " --- " for zero. Unit code 1
        /// multiplies by 0.75006375541921, code 2 by 100, and any other code leaves the value
        /// unchanged. The result is formatted "0.#e+00": "1000" with code 2 gives 100000, shown as
        /// "1e+05", and "0.0123" with code 0 gives "1.2e-02".
        /// </summary>
        public string pressureConvertor(string value)
        {
            decimal d = decimal.Parse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
            if(d == 0)
            {
                return " --- ";
            }
            double v = (double)d;
            // Throws if pUnit has no second ':'-separated field or that field is not an integer.
            switch (int.Parse(pUnit.Split(':')[1]))
            {
                case 1:
                    v = (double)d * 0.75006375541921;
                    break;

                case 2:
                    v = (double)d * 100;
                    break;
            }
            return v.ToString("0.#e+00", CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// Fetches the device's error text only when the state code changes, dropping its last
        /// character, and otherwise uses the states table or the bare number. The flash mode is
        /// then chosen on every call from the current status text and the LED pattern. For example,
        /// state 5 with an empty error text shows "Error Gauge 1 " and makes the background steady
        /// red.
        /// </summary>
        private void setState(int v, string led)
        {
            string txt = "";
            if(oldstate != v) {
                oldstate = v;
                // connectClient, as syncClient may be busy with the poll started before this
                // call. If the request fails, the state table's text is shown.
                try
                {
                    txt = connectClient.DownloadString("http://" + ip + "/!getErrStr");
                }
                catch { }
                if(txt == "")
                {
                    string stateText = (v >= 0 && v < states.Length) ? states[v] : v.ToString(CultureInfo.InvariantCulture);
                    conStatus.Text = "System Status: " + stateText;
                    statusm.Text = stateText;
                }
                else
                {
                    // A one-character reply becomes an empty status, because Remove drops that
                    // single character.
                    conStatus.Text = "System Status: " + txt.Remove(txt.Length - 1);
                    statusm.Text = txt.Remove(txt.Length - 1);
                }

            }
            // Error takes priority over warning. Since the text stays the same between state
            // changes, the matching mode is set again on every poll.
            if (statusm.Text.Contains("Error") || led.StartsWith("1000,0;"))
            {
                err = true;
                warn = false;
                FlashWindowHelper fwh = new FlashWindowHelper(System.Windows.Application.Current);
                fwh.FlashApplicationWindow();
                StartFlashTimer();
            }
            else if (statusm.Text.Contains("Warn") || led.StartsWith("500,500;"))
            {
                err = false;
                warn = true;
                FlashWindowHelper fwh = new FlashWindowHelper(System.Windows.Application.Current);
                fwh.FlashApplicationWindow();
                StartFlashTimer();
            }
            else
            {
                FlashWindowHelper fwh = new FlashWindowHelper(System.Windows.Application.Current);
                fwh.StopFlashing();
                StopFlashTimer();
            }
            // Black replaces the green or red used for connection states once a device state is
            // shown.
            statusm.Foreground = conStatus.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);


        }

        /// <summary>
        /// Stops the blink, resets all three backgrounds to the flat grey and clears both flags, so
        /// a later tick cannot repaint red.
        /// </summary>
        private void StopFlashTimer()
        {
            flashTimer.Stop();
            this.devList.Background = this.minidevList.Background = mainW.Background = new LinearGradientBrush(Color.FromArgb(255, 242, 242, 242), Color.FromArgb(255, 242, 242, 242), 0.0);
            warn = false;
            err = false;
        }

        private void StartFlashTimer()
        {
            flashTimer.Start();
        }
        /// <summary>
        /// With err the background is set to red on every tick and stays red. With warn it toggles
        /// between red and grey every 500 ms, a full blink each second. The comparison with
        /// Brushes.Red works because the same shared brush instance is assigned above.
        /// </summary>
        private void FlashTimer_Tick(object sender, EventArgs e)
        {
            if (err)
            {
                this.devList.Background = this.minidevList.Background = mainW.Background = System.Windows.Media.Brushes.Red;
            }
            else if (warn)
            {
                if (mainW.Background == System.Windows.Media.Brushes.Red)
                {
                    this.devList.Background = this.minidevList.Background = mainW.Background = new LinearGradientBrush(Color.FromArgb(255, 242, 242, 242), Color.FromArgb(255, 242, 242, 242), 0.0);
                }
                else
                {
                    this.devList.Background = this.minidevList.Background = mainW.Background = System.Windows.Media.Brushes.Red;
                }
            }
        }
        #endregion
        #region TIMEOUTS
        /// <summary>
        /// Runs on a thread pool thread. syncWorker_DoWork never checks CancellationPending, so
        /// CancelAsync does not cut the request short. An idle worker is restarted; with _connected
        /// false its DoWork does nothing, and the completion then goes to the error branch and
        /// starts a reconnect.
        /// </summary>
        private void SyncTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            Console.WriteLine("Sync timeout!");
            _connected = false;
            syncWorker.CancelAsync();
            if (!syncWorker.IsBusy)
                syncWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Restarting an idle worker with _connected false makes DoWork try a fresh connection.
        /// </summary>
        private void ConnectTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            Console.WriteLine("Connect timeout!");
            _connected = false;
            connectWorker.CancelAsync();
            if (!connectWorker.IsBusy)
                connectWorker.RunWorkerAsync();
        }

        #endregion

        private void CommandBinding_CanExecute_1(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_1(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// Toggles between maximized and normal.
        /// </summary>
        private void CommandBinding_Executed_2(object sender, ExecutedRoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                SystemCommands.MaximizeWindow(this);
            }
        }

        private void CommandBinding_Executed_3(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (block)
            {
                return;
            }
            comboBox.IsEnabled = false;
            _connected = false;
            StopFlashTimer();

            tpufw.Text = tpuser.Text = convser.Text = pumpser.Text = "-";
            statusm.Text = conStatus.Text = "Connecting";
            conStatus.Foreground = statusm.Foreground = new LinearGradientBrush(Color.FromArgb(255, 242, 242, 242), Color.FromArgb(255, 242, 242, 242), 0.0);

            if (e.AddedItems == null || e.AddedItems.Count == 0)
                return;

            string selected = e.AddedItems[0].ToString();
            if (selected.Contains(" - "))
            {
                // Every " - " becomes '|', so a name that itself contains " - " splits early, and
                // its second part is taken as the address.
                devname = selected.Replace(" - ", "|").Split('|')[0];
                newip = selected.Replace(" - ", "|").Split('|')[1];
            }
            else
            {
                devname = newip = selected;
            }

            // If the worker is already busy, newip is only taken when it next starts.
            if (!connectWorker.IsBusy)
            {
                connectWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Switches between the full and compact views; internal callers pass the sender "auto" to
        /// allow this without a connection. Each ListBoxItem is moved to the other list with
        /// Maximize or Minimize called on its tile, and currentBox follows, so polling keeps
        /// updating the visible tiles. The height moves toward the target in 17 px steps, sleeping
        /// 1 ms on the UI thread between steps.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!_connected && sender as string != "auto")
                return;

            if (MainGrid.Visibility == Visibility.Collapsed)
            {
                while (minidevList.Items.Count > 0)
                {
                    ListBoxItem elem = (ListBoxItem)minidevList.Items.GetItemAt(0);
                    minidevList.Items.Remove(elem);
                    ((PumpValue)elem.Content).Maximize();
                    devList.Items.Add(elem);
                }

                this.currentBox = this.devList;
                this.MiniGrid.Visibility = Visibility.Hidden;
                this.MainGrid.Visibility = Visibility.Visible;
                double i = this.Height;
                // i changes by 1 at a time, so comparing it exactly with maxHeight is enough to
                // stop on the target.
                while (i < this.maxHeight)
                {
                    for (int j = 0; j < 17; j++)
                    {
                        i++;
                        if (i == this.maxHeight)
                            break;
                    }
                    this.Height = i;
                    Thread.Sleep(1);
                }
            }
            else
            {
                while (devList.Items.Count > 0)
                {
                    ListBoxItem elem = (ListBoxItem)devList.Items.GetItemAt(0);
                    devList.Items.Remove(elem);
                    ((PumpValue)elem.Content).Minimize();
                    minidevList.Items.Add(elem);
                }
                this.currentBox = this.minidevList;
                double i = this.Height;
                while (i > this.minHeight)
                {
                    for (int j = 0; j < 17; j++)
                    {
                        i--;
                        if (i == this.minHeight)
                            break;
                    }
                    this.Height = i;
                    this.MainGrid.Visibility = Visibility.Collapsed;
                    this.MiniGrid.Visibility = Visibility.Visible;
                    Thread.Sleep(1);
                }                
            }
        }

        /// <summary>
        /// Keeps the window from being placed past the right edge of the virtual screen.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if (Left + Width > SystemParameters.VirtualScreenWidth)
                Left = SystemParameters.VirtualScreenWidth - Width;
        }
    }

    #region flashHelper

    /// <summary>
    /// Flashes or stops flashing the taskbar button and caption of the application's main window
    /// through FlashWindowEx. Each call fills a fresh FLASHWINFO for the current window handle.
    /// </summary>
    public class FlashWindowHelper
    {
        /// <summary>
        /// FLASHW_ALL flashes both caption and taskbar button; FLASHW_TIMERNOFG keeps flashing
        /// until the window comes to the foreground.
        /// </summary>
        private const UInt32 FLASHW_ALL = 3;
        private const UInt32 FLASHW_TIMERNOFG = 12;
        private readonly Application _App;
        private readonly bool _Running;

        public FlashWindowHelper(Application application)
        {
            _App = application;
            _Running = true;
        }

        /// <summary>
        /// Runs the flash on the Application's dispatcher, because the main window's handle has to
        /// be read on its own thread.
        /// </summary>
        public void FlashApplicationWindow()
        {
            _App.Dispatcher.Invoke(new Action(() => _FlashApplicationWindow()));
        }

        private void _FlashApplicationWindow()
        {
            IntPtr mainWindowPtr = new WindowInteropHelper(_App.MainWindow).Handle;
            FLASHWINFO fInfo = new FLASHWINFO();

            fInfo.cbSize = Convert.ToUInt32(Marshal.SizeOf(fInfo));
            fInfo.hwnd = mainWindowPtr;
            fInfo.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
            // With FLASHW_TIMERNOFG the count does not end the flashing early, and a timeout of 0
            // uses the system's default flash rate.
            fInfo.uCount = UInt32.MaxValue;
            fInfo.dwTimeout = 0;

            FlashWindowEx(ref fInfo);
        }
        /// <summary>
        /// Unlike FlashApplicationWindow, this does not go through the dispatcher, so it must be
        /// called on the UI thread, as every caller here is. dwFlags 0 stops any flashing.
        /// </summary>
        public void StopFlashing()
        {
            IntPtr mainWindowPtr = new WindowInteropHelper(_App.MainWindow).Handle;
            FLASHWINFO fInfo = new FLASHWINFO();

            fInfo.cbSize = Convert.ToUInt32(Marshal.SizeOf(fInfo));
            fInfo.hwnd = mainWindowPtr;
            fInfo.dwFlags = 0;
            fInfo.uCount = UInt32.MaxValue;
            fInfo.dwTimeout = 0;

            FlashWindowEx(ref fInfo);
        }

        /// <summary>
        /// Fields follow the Win32 FLASHWINFO order, and cbSize must be set to the marshalled size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public UInt32 cbSize;
            public IntPtr hwnd;
            public UInt32 dwFlags;
            public UInt32 uCount;
            public UInt32 dwTimeout;
        }
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    }
    #endregion
}
