/*
 * Runs the main window of a serial configuration tool: it connects to a device, turns its CR
 * LF-terminated text frames into live readouts and plots, and sends configuration, dump,
 * serial-number and firmware commands. Bytes arrive on the port's event thread in GlobalDataR and
 * pass through a BlockingCollection to one background task, which cuts them into lines for
 * HandleData. HandleData parses each line with Envi.GetData, reacts to the returned code, and
 * queues at most one RefreshOxy every 100 ms. Most commands first send set_01=0 to stop streaming
 * and then pause, so replies do not mix with streamed frames. Firmware updates close the port and
 * run avrdude in a child process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CoSAclass;
using OxyPlot;

namespace CoSA
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Protocol parser whose Env object holds the latest device values. The consumer task
        /// writes it through GetData, UI code reads it, and it is also the window's DataContext.
        /// </summary>
        public CoSA_protocol Envi = new CoSA_protocol();
        /// <summary>
        /// Holds the single SerialPort, its selected name and the baud rate. The port object is
        /// created once in the constructor and reused across every connect and disconnect.
        /// </summary>
        public Variab Global = new Variab();
        /// <summary>
        /// Set by UpdateCfg while it copies device values into controls. CurveChange_click returns
        /// early while it is set, so a value read from the device is not sent back with set_04.
        /// </summary>
        private bool isInternalChange = false;

        //Async Loop Graphics Update variables
        private readonly Stopwatch refreshStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Path chosen in BTN_Dump_click. It is written on the UI thread and read on the consumer
        /// task when HandleData gets a dump reply.
        /// </summary>
        private string DumpFolderAndName = "";
        /// <summary>
        /// Byte chunks from GlobalDataR that wait here for the consumer task. FlushQueue can
        /// replace the instance, so both sides read this field anew on each use.
        /// </summary>
        private BlockingCollection<byte[]> queue = new BlockingCollection<byte[]>();
        /// <summary>
        /// When true, RefreshOxy still updates the readouts and the text output but skips feeding
        /// and redrawing the plots.
        /// </summary>
        private bool EnablePause = false;

        private const int MAX = 1030;  //For Brake offset adjust 
        /// <summary>
        /// BRAKE_H and BRAKE_L bound the band of BrakePot values that RefreshOxy shows as 1023. A
        /// different linear map applies below the band and above it.
        /// </summary>
        private const int BRAKE_H = 98;//For Brake offset adjust 
        private const int BRAKE_L = 102;//For Brake offset adjust 
        /// <summary>
        /// Number of curve map entries that CB_Map offers in the extended version. The base version
        /// offers 4.
        /// </summary>
        private const int NUMMAP = 8;

        private CoSAclass.Plotting plotGrap = new Plotting();
        /// <summary>
        /// Lets the tracking dialog for a zero serial number open at most once per connection. It
        /// is reset on disconnect and whenever a nonzero serial is read.
        /// </summary>
        private bool _trackingDialogShown = false;
        /// <summary>
        /// Cancelled in Window_Closing to end the consumer loop in StartGraphicsUpdateTask.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked, so at most one RefreshOxy call waits on
        /// the dispatcher at a time.
        /// </summary>
        private int _refreshPending = 0;

        private static AutoResetEvent dataReceivedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Puts the UI in its disconnected state and subscribes the data handler once for the
        /// lifetime of the port object. It also builds the three plot models and starts the
        /// consumer task before any port is opened.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            BTN_Dump.IsEnabled = false;

            BTN_FW.IsEnabled = false;
            BTN_Upload.IsEnabled = false;
            CBX_COMPort.ItemsSource = SerialPort.GetPortNames();
            CB_Baud.SelectedIndex = 0;
            // BTN_Conn_click replaces this from the baud combo box before the port opens, so the
            // value only holds until the first connect.
            Global.Baud = 500000;
            Envi.Env.Trig = 1000;

            Global.COMp = "";
            Global.GlobalCOM = new SerialPort();

            Global.GlobalCOM.DataReceived += GlobalDataR;

            // Bindings in the window resolve against Env, so values parsed by GetData can reach
            // bound controls.
            this.DataContext = Envi.Env;
            Envi.Env.Verified = false;
            Envi.Env.Extended = false;
            Envi.Env.ViewBootloader = false;

            TabCnt.IsEnabled = false;
            GRP_Prod.Visibility = Visibility.Collapsed;

            var vAss = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // If the version is missing, the title shows 0.0.
            this.Title = $"CoSA SW - rev. v{vAss?.Major ?? 0}.{vAss?.Minor ?? 0}";

            // Each model is created before it is assigned to its view. UpdatePlots and
            // InvalidatePlot in RefreshOxy act on these same model objects.
            plotGrap.CreateModelLine();
            PlotView.Model = plotGrap.model;
            
            plotGrap.CreateModelTime();
            PlotTime.Model = plotGrap.modelTime;


            plotGrap.CreateModelInternal();
            PlotInternal.Model = plotGrap.modelInternal;

            this.Closed += ReleaseAll;
            StartGraphicsUpdateTask();
            Box1.Sense = (Envi.Env.SensPot + Envi.Env.InitialForce).ToString();
            Box1.BrakeVal = "0";
        }

        /// <summary>
        /// Starts the background consumer, which takes byte chunks from queue and rebuilds CR
        /// LF-terminated lines before passing each one to HandleData. The builder sb lives across
        /// chunks, so a line split between two reads is joined: if one chunk ends with CR and the
        /// next starts with LF, the second chunk completes the line. A bare LF without a CR before
        /// it does not end a line.
        /// </summary>
        private void StartGraphicsUpdateTask()
        {
            StringBuilder sb = new StringBuilder();

            Task.Run(() =>
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    // Once the current instance is completed and empty, as after FlushQueue or
                    // Window_Closing, TryTake returns false. The loop then rechecks the token and
                    // reads the queue field again.
                    if (!queue.TryTake(out byte[] a, Timeout.Infinite)) continue; // blocking consumer; a flushed queue moves on to the new one
                    // Bytes are decoded as ASCII, so any byte above 127 becomes '?' in the frame.
                    string input = Encoding.ASCII.GetString(a);

                    for (int i = 0; i < input.Length; i++)
                    {
                        char c = input[i];
                        sb.Append(c);

                        // Detect CRLF
                        if (c == '\n' && sb.Length >= 2 && sb[sb.Length - 2] == '\r')
                        {
                            // The frame passed on still ends with CR LF, and RefreshOxy appends it
                            // to the output box as it is.
                            HandleData(sb.ToString());
                            sb.Clear();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs on the consumer task for each line. GetData parses the frame into Env and returns a
        /// code that selects an extra action. UI work is queued with BeginInvoke, so this thread
        /// never waits on the UI. Exceptions from parsing or from these actions are swallowed, and
        /// the throttled refresh below still runs.
        /// </summary>
        private void HandleData(string frame)
        {
            int res;
            try
            {
                res = Envi.GetData(frame);
                switch (res)
                {
                    case 1: Global.GlobalCOM.DiscardInBuffer();  //Generic Answer from SWMini after parameter write.  .set
                        return;
                    case 2:
                        // Overwrites any existing file at the path from BTN_Dump_click. A frame
                        // shorter than 4 characters throws inside this try and shows the message
                        // box.
                        try { File.WriteAllText(DumpFolderAndName, frame.Substring(4)); }  //Data must start from bit 4 (according protocol desing) 
                        catch (Exception ex) { Dispatcher.BeginInvoke((Action)(() => MessageBox.Show("Dump not saved: " + ex.Message, "CoSA", MessageBoxButton.OK, MessageBoxImage.Error))); }
                        break;
                    case 3:
                        // UpdateCfg is only queued, so the set_01=1 write below can reach the
                        // device before the controls are refreshed.
                        Dispatcher.BeginInvoke((Action)(() => { UpdateCfg(); }));  //After configuration refresh set register 1 to read data flow rate 
                        Global.GlobalCOM.Write("set_01=1\r\n");
                        break;
                    case 4:
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // This sleep runs on the UI thread and holds it for 100 ms. Setting
                            // IsChecked raises Checked, which opens the sidebar through
                            // btnToggle_Checked.
                            Thread.Sleep(100);
                            btnToggle.IsChecked = true;    //Special code for HMI2 version,  When HMI2 starts CoSA is in Flash programming MODE, i need to reset to run applicaction                   
                            Global.GlobalCOM.Write("getsys\r\n");
                        }));


                        break;
                    case 5:
                        Dispatcher.BeginInvoke((Action)(() => { btnToggle.IsChecked = true; }));
                        break;
                }
            }
            catch (Exception) { }

            // A refresh is queued only if 100 ms have passed since the last one and none is still
            // pending. With frames every 10 ms, about one in ten triggers a refresh. Only that
            // frame's text reaches outTbox; the frames in between update Env but are not shown in
            // the output box.
            if (refreshStopwatch.ElapsedMilliseconds >= 100 && Interlocked.Exchange(ref _refreshPending, 1) == 0)
            {
                refreshStopwatch.Restart();

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        RefreshOxy(frame);
                    }
                    catch (Exception)
                    {
                        // UI warning suppressed
                    }
                    finally
                    {
                        // Cleared even when RefreshOxy throws; a flag left at 1 would block every
                        // later refresh.
                        Interlocked.Exchange(ref _refreshPending, 0);
                    }
                }));
            }
        }

        /// <summary>
        /// Copies the configuration held in Env into the controls on the UI thread. CB_Map gets 8
        /// entries when Extended and 4 otherwise, and the list is rebuilt only when its count is
        /// wrong in that direction. The Write button is reset to gray here, undoing the red that
        /// PreviewTextInput and ChangeColorWrite set.
        /// </summary>
        private void UpdateCfg()     // Read fw.ver to activate extended related UI items
        {
            if (Envi.Env.Extended)
            {
                CB_IIR.Visibility = Visibility.Visible;
                CB_Resp.Visibility = Visibility.Visible;
                CB_Resp.IsEnabled = true;
                LblFW.Content = Envi.Env.FwRev + " - Extended version";
                if (CB_Map.Items.Count < NUMMAP)
                {
                    CB_Map.Items.Clear();
                    for (int i = 0; i < NUMMAP; i++)
                    {
                        CB_Map.Items.Add(i.ToString());
                    }
                }
            }
            else
            {
                CB_IIR.Visibility = Visibility.Hidden;
                CB_Resp.Visibility = Visibility.Hidden;
                LblFW.Content = Envi.Env.FwRev + " - Base version";
                if (CB_Map.Items.Count > 4)
                {
                    CB_Map.Items.Clear();
                    for (int i = 0; i < 4; i++)
                    {
                        CB_Map.Items.Add(i.ToString());
                    }
                }
            }
            CB_IIR.SelectedIndex = Envi.Env.IIRcoef;
            TB_spl1.Text = Envi.Env.SpLine1.ToString();
            TB_spl2.Text = Envi.Env.SpLine2.ToString();
            TB_spl3.Text = Envi.Env.SpLine3.ToString();
            TB_spl4.Text = Envi.Env.SpLine4.ToString();
            TB_thsmi.Text = Envi.Env.ThsMin.ToString();
            TB_thsma.Text = Envi.Env.ThsMax.ToString();
            TB_res.Text = Envi.Env.SpTot.ToString();
            TB_InitForce.Text = Envi.Env.InitialForce.ToString();
            // The selection changes from here on come from device values, so handlers guarded by
            // this flag ignore them until it is cleared at the end.
            isInternalChange = true;
            CB_Display.SelectedIndex = Envi.Env.DispMode;
            CB_Resp.SelectedIndex = Envi.Env.Responce;
            LblSn.Content = Envi.Env.SerNum;
            // A zero serial number opens the tracking dialog once. Streaming is stopped first, and
            // set_20 is written only if the dialog is confirmed with a string that differs from
            // the current one.
            if (Convert.ToUInt32(Envi.Env.SerNum) == 0 && !_trackingDialogShown)
            {
                _trackingDialogShown = true;
                Global.GlobalCOM.Write("set_01=0\r\n");
                Tracking tr = new Tracking(DateTime.Now, Convert.ToUInt32(Envi.Env.SerNum)) { Owner = this };
                if (tr.ShowDialog().Value && Envi.Env.SerNum != tr.TrackingString)
                {
                    Global.GlobalCOM.Write("set_20=" + tr.TrackingString + ";\r\n");
                }
            }

            // Any nonzero serial rearms the dialog for a later zero reading.
            if (Convert.ToUInt32(Envi.Env.SerNum) != 0)
            {
                _trackingDialogShown = false;
            }

            CB_Map.SelectedIndex = Envi.Env.CurveMap;
            BTN_Write.Background = System.Windows.Media.Brushes.Gray;
            isInternalChange = false;
        }

        /// <summary>
        /// Runs on the UI thread at most every 100 ms. It copies Env values into Box1, appends the
        /// frame that triggered it to outTbox while the Commands tab is shown, and feeds the plots
        /// unless EnablePause is set. Only the plots of the visible tab are redrawn, but
        /// UpdatePlots gets values on every refresh whatever the tab.
        /// </summary>
        private void RefreshOxy(string BufferForTB)
        {
            try
            {
                Box1.AbsPos = Envi.Env.Abs.ToString();
                Box1.Trigger = Envi.Env.Trig.ToString();
                Box1.TriClamp = Envi.Env.TrigC.ToString();
                Box1.Out = Envi.Env.Out.ToString();
                Box1.OutLP = Envi.Env.Hrs.ToString();
                // Maps BrakePot to a display value. Below 98 it is 732 + 3 × pot, so 50 gives 882
                // and 97 gives 1023. Above 102 it is (pot − 100) × 10, so 103 gives 30 and 150
                // gives 500. From 98 to 102 it is fixed at 1023.
                if ((Envi.Env.BrakePot) < BRAKE_H) { Box1.BrakeVal = (732 + Envi.Env.BrakePot * 3).ToString(); }
                else
                    if ((Envi.Env.BrakePot) > BRAKE_L) { Box1.BrakeVal = ((Envi.Env.BrakePot - 100) * 10).ToString(); }
                else
                    {
                    Box1.BrakeVal = "1023";
                }
                Box1.Brake = Envi.Env.BrakePot.ToString();
                // The sense value shown is SensPot plus InitialForce, the same sum that is passed
                // to UpdatePlots.
                Box1.Sense = (Envi.Env.SensPot + Envi.Env.InitialForce).ToString();
                Box1.Tune = Envi.Env.CurvePot.ToString();
                if (BufferForTB != "")
                {
                    if (TabCnt.SelectedItem == Commands)
                    {
                        outTbox.Text += BufferForTB;  /// Add new text on output text box
                        // Once the box passes 10000 characters it is emptied rather than trimmed,
                        // so the text starts again from the next frame.
                        if (outTbox.Text.Length > 10000) { outTbox.Text = ""; }
                        outTbox.CaretIndex = outTbox.Text.Length;
                        outTbox.ScrollToEnd();
                    }
                }

                if (EnablePause == false)
                {
                    plotGrap.UpdatePlots(
                        Envi.Env.Xpos,
                        Envi.Env.SpLine1,
                        Envi.Env.SpLine2,
                        Envi.Env.SpLine3,
                        Envi.Env.SpLine4,
                        Envi.Env.InitialForce + Envi.Env.SensPot,
                        Envi.Env.Out,
                        Envi.Env.MaxBit,
                        Envi.Env.Abs,
                        Envi.Env.TrigC,
                        Envi.Env.Trig,
                        Envi.Env.Hrs,
                        Envi.Env.MinBit,
                        Envi.Env.BrakePot
                    );

                    if (TabCnt.SelectedItem == OxyPlots)
                    {
                        plotGrap.modelTime.InvalidatePlot(true);
                        plotGrap.modelInternal.InvalidatePlot(true);
                    }
                    if (TabCnt.SelectedItem == Trigger)
                    {
                        PlotView.Model.InvalidatePlot(true);  // Current plot is the one on Trigger Section
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// When checked, configures and opens the selected port, stops streaming, drains the input
        /// and requests the configuration with getsys; the reply comes back through GlobalDataR and
        /// HandleData. When unchecked, stops streaming, drains the input and closes the port.
        /// Nothing happens if the selected name is not in the current port list.
        /// </summary>
        private void BTN_Conn_click(object sender, RoutedEventArgs e)
        {
            if (ConnBtn.IsChecked.GetValueOrDefault())
            {
                if (SerialPort.GetPortNames().Contains(Global.COMp))
                {
                    Global.GlobalCOM.PortName = Global.COMp;
                    // Combo index 1 selects 500000 baud. Index 0 and any other index select
                    // 115200.
                    if (CB_Baud.SelectedIndex == 0) { Global.Baud = 115200; }
                    else if (CB_Baud.SelectedIndex == 1) { Global.Baud = 500000; }
                    else { Global.Baud = 115200; }
                    Global.GlobalCOM.BaudRate = Global.Baud;
                    Global.GlobalCOM.ReadBufferSize = 4096;
                    // DataReceived is raised once at least 2 bytes are buffered.
                    Global.GlobalCOM.ReceivedBytesThreshold = 2;
                    Global.GlobalCOM.Parity = Parity.None;
                    Global.GlobalCOM.StopBits = StopBits.One;
                    Global.GlobalCOM.Handshake = Handshake.None;

                    // Prepare for restart
                    Global.GlobalCOM.DtrEnable = true;
                    Global.GlobalCOM.RtsEnable = true;

                    Thread.Sleep(500);
                    Global.GlobalCOM.DtrEnable = true;
                    Global.GlobalCOM.RtsEnable = true;
                    //End of fake restart
                    if (!Global.GlobalCOM.IsOpen)
                    {
                        try
                        {
                            // After opening, stale bytes are discarded and streaming is stopped.
                            // After a 500 ms wait, whatever arrived in the meantime is read and
                            // thrown away. After a second wait, getsys is sent, so its reply is
                            // not mixed with streamed frames.
                            Global.GlobalCOM.Open();
                            Global.GlobalCOM.DiscardInBuffer();
                            Global.GlobalCOM.Write("set_01=0\r\n");
                            Thread.Sleep(500);
                            Global.GlobalCOM.ReadExisting();
                            Global.GlobalCOM.DiscardInBuffer();
                            Thread.Sleep(500);
                            Global.GlobalCOM.Write("getsys\r\n");
                        }
                        catch (Exception)
                        {
                            // On failure the window stays disconnected, because the enabling below
                            // is skipped.
                            MessageBox.Show("Connection Error on selected COM", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    ConnBtn.Content = "Disconnect";
                    CBX_COMPort.IsEnabled = false;
                    CB_Baud.IsEnabled = false;
                    GRP_CFG.IsEnabled = true;
                    BTN_Dump.IsEnabled = true;
                    BTN_FW.IsEnabled = true;
                    BTN_Upload.IsEnabled = true;
                    TabCnt.IsEnabled = true;
                }
            }
            else
            {
                if (Global.GlobalCOM.IsOpen)
                {
                    Global.GlobalCOM.Write("set_01=0\r\n");
                    Thread.Sleep(500);
                    Global.GlobalCOM.DiscardInBuffer();
                    Global.GlobalCOM.ReadExisting();
                    Global.GlobalCOM.Close();
                }
                ConnBtn.Content = "Connect";
                CBX_COMPort.IsEnabled = true;
                CB_Baud.IsEnabled = true;
                GRP_CFG.IsEnabled = false;
                BTN_Dump.IsEnabled = false;
                BTN_FW.IsEnabled = false;
                BTN_Upload.IsEnabled = false;
                TabCnt.IsEnabled = false;
                // Clearing this lets the next connected device with a zero serial show the
                // tracking dialog again.
                _trackingDialogShown = false;

                return;
            }
        }

        /// <summary>
        /// Blocks any typed text that contains a non-digit, so "12a" is rejected and "12" passes.
        /// The Write button turns red in both cases, marking values that have not been sent yet.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");  //Only Numbers allowed
            e.Handled = regex.IsMatch(e.Text);
            BTN_Write.Background = new SolidColorBrush(Color.FromRgb(250, 120, 120));
        }

        /// <summary>
        /// Runs on the serial port's event thread. It reads exactly the bytes available now into a
        /// new array and hands it to the consumer through queue, so no parsing runs on this thread.
        /// Read or queue errors are swallowed, and those bytes are lost.
        /// </summary>
        private void GlobalDataR(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int avail = Global.GlobalCOM.BytesToRead;
                if (avail <= 0) return;

                byte[] buf = new byte[avail];
                Global.GlobalCOM.Read(buf, 0, avail);
                queue.Add(buf);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Attached to Closed in the constructor. It stops streaming and waits, then detaches the
        /// data handler before closing and disposing the port. Environment.Exit then ends the
        /// process, background consumer included.
        /// </summary>
        private void ReleaseAll(object sender, EventArgs e)
        {
            if (Global.GlobalCOM.IsOpen == true)

            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(500);
                Global.GlobalCOM.DataReceived -= GlobalDataR;
                Global.GlobalCOM.Close();
                Global.GlobalCOM.Dispose();
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Stops streaming, then after 50 ms requests the configuration; HandleData handles the
        /// reply.
        /// </summary>
        private void BTN_read_click(object sender, RoutedEventArgs e)
        {
            if (Global.GlobalCOM.IsOpen == true)

            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(50);  //Wait for response
                Global.GlobalCOM.Write("getsys\r\n");
            }
        }

        /// <summary>
        /// Builds one setsys line from Env values and the combo boxes. Each field is zero-padded to
        /// four digits and followed by ';', so a ThsMin of 12 becomes 0012. Field order: ThsMin,
        /// ThsMax, IIR code, CurveMap, SpLine1 to SpLine4, DispMode, response code, InitialForce.
        /// The getsys sent afterwards reads the values back, and UpdateCfg then turns the Write
        /// button gray.
        /// </summary>
        private void BTN_write_click(object sender, RoutedEventArgs e)
        {
            string cmd;
            if (Global.GlobalCOM.IsOpen == true)

            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(50);

                string strVal = "";
                // IIR index 2 gives 0001 and index 1 gives 0002. Any other index, 0 included,
                // gives 0004.
                if (Envi.Env.IIRcoef == 2)
                {
                    strVal = "0001;";
                }
                else if (Envi.Env.IIRcoef == 1)
                {
                    strVal = "0002;";
                }
                else 
                {
                    strVal = "0004;";
                }

                cmd = "setsys=" + Envi.Env.ThsMin.ToString("D4") + ";" + Envi.Env.ThsMax.ToString("D4") + ";"
                                + strVal + Envi.Env.CurveMap.ToString("D4") + ";" + Envi.Env.SpLine1.ToString("D4") + ";"
                                + Envi.Env.SpLine2.ToString("D4") + ";" + Envi.Env.SpLine3.ToString("D4") + ";" + Envi.Env.SpLine4.ToString("D4") + ";"
                                + Envi.Env.DispMode.ToString("D4") + ";";
                // Response index 0 gives 0100, 1 gives 0010, 2 gives 0004 and 3 gives 0002. No
                // selection, or any other index, gives 0010.
                switch (CB_Resp.SelectedIndex)
                {
                    case 0:
                        cmd += "0100;";
                        break;
                    case 1:
                        cmd += "0010;";
                        break;
                    case 2:
                        cmd += "0004;";
                        break;
                    case 3:
                        cmd += "0002;";
                        break;
                    default:
                        cmd += "0010;";
                        break;
                }
                if (!int.TryParse(TB_InitForce.Text, out int initForce)) initForce = Envi.Env.InitialForce;  //Empty or unreadable box keeps the current value
                // InitialForce is clamped to 30..75 and stored back into Env before sending, so 80
                // becomes 75 and 10 becomes 30.
                if (initForce > 75)
                    Envi.Env.InitialForce = 75;
                else if (initForce < 30)
                    Envi.Env.InitialForce = 30;
                else 
                    Envi.Env.InitialForce = initForce;

                cmd += Envi.Env.InitialForce.ToString("D4") +";"+"\r\n"; 
                Global.GlobalCOM.Write(cmd);
                Thread.Sleep(50);  //Wait for response
                Global.GlobalCOM.Write("getsys\r\n");
            }
        }

        /// <summary>
        /// Recomputes the total in TB_res whenever a spline box changes, using getSplineTot on Envi
        /// rather than the box text.
        /// </summary>
        private void Calculate_SPline(object sender, TextChangedEventArgs e)
        {
            TB_res.Text = Envi.getSplineTot().ToString();
        }

        /// <summary>
        /// Sends the chosen curve map as a two-digit index, so index 3 becomes set_04=03. The 150
        /// ms pauses let the device take each command before the next one, and getsys then reads
        /// the configuration back.
        /// </summary>
        private void CurveChange_click(object sender, SelectionChangedEventArgs e)
        {
            if (isInternalChange == true) return;
            if (Global.GlobalCOM.IsOpen == true)

            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(150);  //Wait for response
                Global.GlobalCOM.Write("set_04=" + CB_Map.SelectedIndex.ToString("D2") + "\r\n");
                Thread.Sleep(150);  //Wait for response
                Global.GlobalCOM.Write("getsys\r\n");
            }
        }

        /// <summary>
        /// Encrypted firmware update. It stops streaming, then polls Env.Verified after sending
        /// HELP; the consumer task can set Verified while this UI thread sleeps. The chosen .enc
        /// file is Base64-decoded, AES-decrypted to hex text and written to a temporary file under
        /// C:\Temp. RunCmd then flashes that file with avrdude on a separate thread and deletes it
        /// afterwards.
        /// </summary>
        private void BTN_FW_click(object sender, RoutedEventArgs e)
        {
            string arg, tempFilePath;
            Global.GlobalCOM.Write("set_01=0\r\n");
            Thread.Sleep(300);  //Wait for response
            Global.GlobalCOM.ReadExisting();
            Global.GlobalCOM.DiscardInBuffer();

            // Cleared before HELP is sent, so a value left over from an earlier check cannot pass
            // this one.
            Envi.Env.Verified = false;
            Global.GlobalCOM.Write("HELP\r\n");
            int timeout = 100;  //Wait up to about 1 s for the reply
            for (int i = 0; i < timeout; i++)
            {
                if (Envi.Env.Verified) break;
                Thread.Sleep(10);
            }
            if (Envi.Env.Verified == false)
            {
                MessageBox.Show("No CoSA connected", "CoSA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "ENCripted FW files (*.enc)|*.enc"; // Filtro per hex       
            if (dlg.ShowDialog() == true)
            {
                string filecontent = string.Empty;
                using (StreamReader myStreamReader = new StreamReader(dlg.FileName))
                {
                    filecontent = myStreamReader.ReadToEnd();
                    myStreamReader.Close();
                    ENG_Cripto myenc = new ENG_Cripto();
                    byte[] encrypted = myenc.KeyFromBase64(filecontent);
                    // Decrypts with ENG_Cripto, using a key derived from a fixed string and the
                    // helper's secretkey member as the second argument.
                    var decodedStr = myenc.DecryptStringFromBytes_Aes(encrypted, myenc.AesKeyFromString("HexFirmware"), myenc.secretkey);
                    string folderPath = @"C:\Temp";
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    // Answering No returns with no file written; the port stays open with
                    // streaming stopped.
                    var rslt = MessageBox.Show("Confirm Firmware update?", "CoSA", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (rslt == MessageBoxResult.No)
                    {
                        return;
                    }
                    // The temporary file is named from the current time down to milliseconds and
                    // has no extension. The :i suffix below makes avrdude read it as Intel hex.
                    tempFilePath = Path.Combine(folderPath, DateTime.Now.ToString("ddMMyyyy_HHmmss.fff"));
                    File.WriteAllText(tempFilePath, decodedStr);
                }
                // -C points at the bundled config and -v turns on verbose output. -p atmega328p
                // selects the chip, -c arduino the bootloader protocol, -P the COM port and
                // -b115200 the upload rate. Below, -D skips the chip erase and -U flash:w:file:i
                // writes the file as Intel hex.
                string dudecmd = "atmega328p -carduino -P" + Global.COMp + " -b115200"; //MCU programmer and parameter
                arg = " \"-C" + AppDomain.CurrentDomain.BaseDirectory + "fwUpload\\avrdude.conf\" -v " + " -p" + dudecmd;  // Common parameter
                arg += " -D \"-Uflash:w:" + tempFilePath + ":i\""; // file and action
                BTN_FW.IsEnabled = false;
                outTbox.Text = "";
                Thread t = new Thread(() => RunCmd(arg, outTbox, tempFilePath));  // Start dump execution separated from main UI
                // avrdude opens the same COM port itself, so the port is closed before the thread
                // starts. It is not reopened here, which is why the result message asks for a
                // restart.
                Global.GlobalCOM.Close(); // Disconnect the port before firmware update
                t.Start();
            }
            else
            {
                MessageBox.Show("Error - No file", "CoSA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        /// <summary>
        /// Production variant. It flashes a plain .hex file with the same avrdude arguments, skips
        /// the HELP check and the decryption, and passes an empty path so RunCmd deletes nothing.
        /// </summary>
        private void BTN_FWProd_click(object sender, RoutedEventArgs e)
        {
            string arg;
            if (Global.GlobalCOM.IsOpen == true)
            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(300);  //Wait for response
                Global.GlobalCOM.ReadExisting();
                Global.GlobalCOM.DiscardInBuffer();

                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "FW files (*.hex)|*.hex"; // Filtro per hex
                                                       //if you want to look on output during fw upload
                Commands.IsSelected = true;
                if (dlg.ShowDialog() == true)
                {
                    string dudecmd = "atmega328p -carduino -P" + Global.COMp + " -b115200"; //MCU programmer and parameter
                    arg = " \"-C" + AppDomain.CurrentDomain.BaseDirectory + "fwUpload\\avrdude.conf\" -v " + " -p" + dudecmd;  // Common parameter
                    arg += " -D \"-Uflash:w:" + dlg.FileName + ":i\""; // file and action
                    BTN_FW.IsEnabled = false;
                    outTbox.Text = "";
                    Thread t = new Thread(() => RunCmd(arg, outTbox, ""));  // Start dump execution separated from main UI
                    Global.GlobalCOM.Close(); // Disconnect the port before firmware update
                    t.Start();
                }
                else
                {
                    MessageBox.Show("Error - No file", "CoSA", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                MessageBox.Show("No Open COM", "CoSA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs avrdude on a worker thread with both output streams redirected. Lines from either
        /// stream are gathered in fullOutput and shown in the text box: the full text when
        /// ViewBootloader is set, otherwise one growing row of stars per line. On exit, the
        /// gathered text decides success, a message box reports it, and a non-empty temporary path
        /// is deleted.
        /// </summary>
        private void RunCmd(object arg, TextBox context, string tempFilePath)
        {
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fwUpload", "avrdude.exe"),
                    Arguments = arg.ToString(),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            // Invoke blocks this worker until the UI thread has written the header.
            Dispatcher.Invoke(() =>
            {
                //Print console string for advanced users
                if (Envi.Env.ViewBootloader == true)
                {
                    context.Text = proc.StartInfo.FileName;
                    context.Text += " " + proc.StartInfo.Arguments + "\r\n";
                }
                else
                {
                    context.AppendText("Firmware Update Started -->\r\n");
                }
            });

            // Both stream handlers share this counter but change it only inside Dispatcher.Invoke,
            // so its updates run one at a time on the UI thread. It counts from 1 to 51 and then
            // starts over: the 51st line prints 51 stars and the next prints one.
            int starCount = 0;
            var fullOutput = new StringBuilder();

            // Output handler
            proc.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    // The output and error handlers can run at the same time on pool threads, so
                    // appends to fullOutput are locked.
                    lock (fullOutput) fullOutput.AppendLine(e.Data);

                    Dispatcher.Invoke(() =>
                    {
                        if (Envi.Env.ViewBootloader == true)
                        {
                            context.AppendText(e.Data + Environment.NewLine);
                        }
                        else
                        {
                            string stars = new string('*', ++starCount);
                            context.AppendText((stars + Environment.NewLine));
                            if (starCount > 50) starCount = 0;
                        }
                        context.ScrollToEnd();
                    });
                }
            };

            // Error handler
            proc.ErrorDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    lock (fullOutput) fullOutput.AppendLine(e.Data);

                    Dispatcher.Invoke(() =>
                    {
                        if (Envi.Env.ViewBootloader == true)
                        {
                            if (e.Data.ToLower().Contains("error") || e.Data.ToLower().Contains("failed"))
                            {
                                context.AppendText("[ERR] " + e.Data + Environment.NewLine);
                            }
                            else if (e.Data.ToLower().Contains("error"))
                            {
                                context.AppendText("File check " + "\r\n");
                            }
                            else
                            {
                                context.AppendText(e.Data + Environment.NewLine);
                            }
                        }
                        else
                        {
                            string stars = new string('*', ++starCount);
                            context.AppendText((stars + Environment.NewLine));
                            if (starCount > 50) starCount = 0;
                        }
                        context.ScrollToEnd();
                    });
                }
            };

            // Process exit handler
            proc.Exited += (s, e) =>
            {
                proc.WaitForExit();  //Lets the output handlers receive the last lines
                Dispatcher.Invoke(() =>
                {
                    var outputText = fullOutput.ToString();
                    string txmsg;
                    // Success needs all three markers somewhere in the combined output of both
                    // streams; if any one is missing, the upload is reported as failed.
                    if (outputText.Contains("avrdude.exe done.") &&
                        outputText.Contains("100%") &&
                        outputText.Contains("Thank you."))
                    {
                        context.AppendText("\r\n" + "Upload COMPLETED!" + "\r\n");
                        txmsg = "COMPLETED! ";
                    }
                    else
                    {
                        context.AppendText("\r\n" + "Upload FAILED!" + "\r\n");
                        txmsg = "FAILED! ";
                    }
                    MessageBox.Show(txmsg + "COM disconnected - restart", "CoSa", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Only the decrypted temporary file from BTN_FW_click is deleted; the
                    // production path passes an empty string.
                    if (tempFilePath != "" && File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }

                });
                // Invoke waits until the message box is closed, so the process is disposed only
                // after the result has been shown.
                proc.Dispose();
            };

            // The handlers are attached before Start, and line reading begins only after Start, as
            // Process requires.
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
        }

        private void Com_Reload(object sender, EventArgs e)
        {
            CBX_COMPort.ItemsSource = SerialPort.GetPortNames();
        }

        /// <summary>
        /// Reads a dump file of ';'-separated hex values, drops line breaks and empty entries, and
        /// converts each value to decimal text, so "0A;FF" gives 10 and 255. The values go out in
        /// three groups of up to 20, with set_90, set_91 and set_92. Values past the 60th are not
        /// sent, and a short file gives short or empty groups. A value that is not hex raises an
        /// exception shown in the message box, and nothing is sent.
        /// </summary>
        private void BTN_Load_click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Dump Files (*.dmp)|*.dmp|Tutti i file (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var decimals = File.ReadAllText(dlg.FileName)
                                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(h => h.Replace("\r", "").Replace("\n", "").Trim())
                                        .Where(h => !string.IsNullOrEmpty(h))
                                        .ToArray()
                                        .Select(h => Convert.ToInt32(h, 16).ToString())
                                        .ToArray();

                    // Split into chunks of 20 and join
                    int chunkSize = 20;
                    string str90 = string.Join(";", decimals.Take(chunkSize));
                    string str91 = string.Join(";", decimals.Skip(chunkSize).Take(chunkSize));
                    string str92 = string.Join(";", decimals.Skip(2 * chunkSize).Take(chunkSize));
                    if (Global.GlobalCOM.IsOpen == true)
                    {
                        Global.GlobalCOM.Write("set_01=0\r\n");
                        Thread.Sleep(400);  //Wait for response
                        Global.GlobalCOM.DiscardInBuffer();
                        // The 500 ms pause after each group lets the device finish one line before
                        // the next arrives.
                        Global.GlobalCOM.Write("set_90=" + str90 + ";"+ "\r\n");
                        Thread.Sleep(500);  //Wait for response
                        Global.GlobalCOM.Write("set_91=" + str91 + ";"+ "\r\n");
                        Thread.Sleep(500);  //Wait for response
                        Global.GlobalCOM.Write("set_92=" + str92 + ";"+ "\r\n");
                        Thread.Sleep(500);  //Wait for response

                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Errore durante la lettura/conversione: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Asks for the target file first and only then requests the dump with DMP. The path is
        /// stored for HandleData, which writes the reply there on the consumer task. Cancelling the
        /// dialog sends nothing.
        /// </summary>
        private void BTN_Dump_click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Title = "Save Co.S.A. Memory dump";
            dlg.Filter = "Dump Files (*.dmp)|*.dmp";
            dlg.DefaultExt = ".dmp";
            dlg.AddExtension = true;
            dlg.OverwritePrompt = true;
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            if (dlg.ShowDialog() != true)
            {
                return;
            }
            DumpFolderAndName = dlg.FileName;
            if (Global.GlobalCOM.IsOpen == true)
            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(50);
                Global.GlobalCOM.DiscardInBuffer();
                Global.GlobalCOM.Write("DMP\r\n");
            }
        }

        /// <summary>
        /// Checks the command text in order. A valid '@' time key reveals the production group.
        /// Text starting with SERIAL, in any letter case, shows the decoded tracking string. Text
        /// whose DecodeExt result equals the serial number enables the extended version. Anything
        /// else is sent as it is, with CR LF added, while the port is open.
        /// </summary>
        private void BTN_Cmd_click(object sender, RoutedEventArgs e)
        {
            // ValidateKey accepts keys made by Encode within 30 minutes of now.
            if (ValidateKey(TB_cmd.Text, 30))
            {
                PWBox.IsEnabled = false;
                PWBox.Password = "";
                GRP_Prod.Visibility = Visibility.Visible;
                TB_cmd.Text = "";
                return;
            }
            else if(TB_cmd.Text.ToUpper().StartsWith("SERIAL"))
            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                outTbox.Text = Envi.DecodeTrackingToString(Convert.ToUInt32(Envi.Env.SerNum));
                return;
            }
            else if(DecodeExt(TB_cmd.Text) == Envi.Env.SerNum)
            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(50);
                // The extended mode is written to the device here but is only shown after a
                // reconnect, when getsys reports it.
                Global.GlobalCOM.Write("set_11=1\r\n");
                outTbox.Text = "SN confirmed - version extended - disconnect and reconnect";
                return;
            }

            if (Global.GlobalCOM.IsOpen == true)
            {
                Global.GlobalCOM.Write("set_01=0\r\n");
                Thread.Sleep(50);
                Global.GlobalCOM.DiscardInBuffer();
                Global.GlobalCOM.Write(TB_cmd.Text + "\r\n");
                TB_cmd.Text = "";
            }
        }

        /// <summary>
        /// Animates the sidebar from its current width to 250 over 200 ms. HandleData sets
        /// IsChecked for codes 4 and 5, which runs this handler when the toggle was unchecked.
        /// </summary>
        private void btnToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Animazione apertura
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = sidebar.ActualWidth,
                To = 250,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            sidebar.BeginAnimation(FrameworkElement.WidthProperty, anim);
            btnToggle.Content = "❮";
        }

        /// <summary>
        /// Shrinks the sidebar to width 0. Because it starts from ActualWidth, a close can begin
        /// from wherever an opening animation had reached.
        /// </summary>
        private void btnToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Animazione chiusura
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = sidebar.ActualWidth,
                To = 0, 
                Duration = TimeSpan.FromMilliseconds(200)
            };
            sidebar.BeginAnimation(FrameworkElement.WidthProperty, anim);
            btnToggle.Content = "❯";
        }
        // From here activation pass for production test
        private void PWD_changed(object sender, RoutedEventArgs e)
        {
            // A matching password opens the key generator without blocking and locks the password
            // box until that form closes. It also reveals the production group and turns on
            // ViewBootloader, so RunCmd shows the full avrdude output.
            if (PWBox.Password == "<production-password>")
            {
                // Create the form
                FRM_KeyGen form = new FRM_KeyGen();

                // Subscribe the form's Closed event
                form.Closed += Form_kg_Close;

                // Show the form
                form.Show();
                PWBox.IsEnabled = false;
                PWBox.Password = "";
                GRP_Prod.Visibility = Visibility.Visible;
                Envi.Env.ViewBootloader = true;
            }
        }

        /// <summary>
        /// Re-enables the password box once the key generator form closes.
        /// </summary>
        private void Form_kg_Close(object sender, EventArgs e)
        {
            PWBox.IsEnabled = true;
        }

        // change base and extend version with click on buttons
        private void BTN_BaExt_click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is sent as the value of set_11, and the two writes go out back to
            // back with no pause. The message box appears even when the port is closed.
            if (sender is Button btn)
            {
                // Check whether it is “base” or “extended” button
                if (Global.GlobalCOM.IsOpen)
                {
                    Global.GlobalCOM.Write("set_01=0\r\n");   //stop datalog communication
                    Global.GlobalCOM.Write($"set_11={btn.Tag}\r\n");
                }
            }
            MessageBox.Show("Disconnect and reconnect to apply the changes", "Updated", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Stops streaming and sends MRT right after it, with no pause between them.
        /// </summary>
        private void BTN_MemRst_click(object sender, RoutedEventArgs e)
        {
            Global.GlobalCOM.Write("set_01=0\r\n");   //stop datalog communication
            Global.GlobalCOM.Write("MRT\r\n");
        }

        /// <summary>
        /// Fills TB_Key with a key for the current time; ValidateKey in BTN_Cmd_click accepts it
        /// for 30 minutes either side.
        /// </summary>
        private void BTN_Gen_click(object sender, RoutedEventArgs e)
        {
            TB_Key.Text = Encode(DateTime.Now);
        }
        /// <summary>
        /// Packs minute, month, hour and day into 4 bytes and encodes them as URL-safe Base64
        /// without padding. 4 bytes make 8 characters, the last two of them '=', so the key is '@'
        /// plus 6 characters.
        /// </summary>
        private string Encode(DateTime dt)
        {
            // Prendi solo i byte che servono: MM, mm, HH, dd
            byte[] raw = new byte[]
            {
                (byte)dt.Minute,
                (byte)dt.Month,
                (byte)dt.Hour,
                (byte)dt.Day
            };

            // Base64 URL-safe
            string b64 = Convert.ToBase64String(raw)
                                .TrimEnd('=')
                                .Replace('+', '-')
                                .Replace('/', '_');
            return "@" + b64;
        }
        /// <summary>
        /// Reverses Encode: it restores '+' and '/', adds the padding back and requires exactly 4
        /// bytes. The key time is rebuilt in the current year at the start of its minute and
        /// compared with now. With the default of 30, a key made 20 minutes ago passes and one made
        /// 31 minutes ago fails.
        /// </summary>
        private bool ValidateKey(string key, int toleranceMinutes = 30)
        {
            if (!key.StartsWith("@")) return false;

            string b64 = key.Substring(1)
                            .Replace('-', '+')
                            .Replace('_', '/');

            // Aggiungi padding se necessario
            switch (b64.Length % 4)
            {
                // A 6-character body has length % 4 == 2 and gets '=='. A remainder of 1 gets no
                // padding and fails in FromBase64String.
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }

            byte[] raw;
            try
            {
                raw = Convert.FromBase64String(b64);
            }
            catch
            {
                return false;
            }

            if (raw.Length != 4) return false;

            int min = raw[0];
            int month = raw[1];
            int hour = raw[2];
            int day = raw[3];

            DateTime now = DateTime.Now;
            DateTime keyTime;
            try
            {
                // costruiamo la DateTime con l’anno corrente e i 4 byte
                keyTime = new DateTime(now.Year, month, day, hour, min, 0);
            }
            catch
            {
                return false; // mese/giorno non validi
            }

            // confrontiamo entro ±tolerance
            var diff = now - keyTime;
            return Math.Abs(diff.TotalMinutes) <= toleranceMinutes;
        }

        /// <summary>
        /// Turns the Write button red after a selection change; UpdateCfg turns it gray again after
        /// the next read.
        /// </summary>
        private void ChangeColorWrite(object sender, SelectionChangedEventArgs e)
        {
            BTN_Write.Background = new SolidColorBrush(Color.FromRgb(250, 120, 120));
        }

        private void ChangedCom(object sender, SelectionChangedEventArgs e)
        {
            // Holds "" when nothing is selected. BTN_Conn_click connects only if the name is in
            // the current port list.
            Global.COMp = CBX_COMPort.SelectedItem as string ?? "";
        }

        /// <summary>
        /// Cancels the consumer token and completes the queue, so the consumer's blocking TryTake
        /// returns and its loop ends. Then it detaches, closes and disposes the port. Errors during
        /// shutdown are ignored.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // If you use token
                _cts?.Cancel();

                // If you use BlockingCollection
                if (queue != null && !queue.IsAddingCompleted)
                {
                    queue.CompleteAdding();
                }
                if (Global.GlobalCOM != null)
                {
                    if (Global.GlobalCOM.IsOpen)
                    {
                        Global.GlobalCOM.DataReceived -= GlobalDataR;
                        Global.GlobalCOM.Close();
                    }
                    Global.GlobalCOM.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every resize of the window drops the serial data still queued by replacing the queue.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FlushQueue();
        }

        /// <summary>
        /// The consumer reads the queue field on every loop, so after the swap it waits on the new
        /// instance and chunks still in the old one are never processed. The partial line held in
        /// the consumer's builder is kept and continues with the next data.
        /// </summary>
        private void FlushQueue()
        {
            // Swap in a new BlockingCollection wrapping a new ConcurrentQueue,
            // then signal the old instance to stop accepting new items.
            Interlocked.Exchange(ref queue, new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>())).CompleteAdding();
        }

        /// <summary>
        /// Opens the tracking dialog on demand. set_20 is sent only if the dialog is confirmed, its
        /// string differs from the current serial and the port is open.
        /// </summary>
        private void BTN_SN_click(object sender, RoutedEventArgs e)
        {
            if (Global.GlobalCOM.IsOpen == true)
            {
                Global.GlobalCOM.Write("set_01=0\r\n");
            }
            Tracking tr = new Tracking(DateTime.Now, Convert.ToUInt32(Envi.Env.SerNum)) { Owner = this };
            if ((tr.ShowDialog().Value) && (Envi.Env.SerNum != tr.TrackingString) && Global.GlobalCOM.IsOpen)
            {
                Global.GlobalCOM.Write("set_20=" + tr.TrackingString + ";\r\n");
            }

        }

        private void BTN_GenExt_click(object sender, RoutedEventArgs e)
        {
            TB_SN.Text = GenerateExt(TB_SN.Text);
        }
        /// <summary>
        /// Reverses the text, encodes its UTF-8 bytes as URL-safe Base64 without padding and adds a
        /// '#' in front. For example, "123" reverses to "321", whose three bytes encode to "MzIx",
        /// giving "#MzIx".
        /// </summary>
        private string GenerateExt(string dt)
        {
            //INVERT STRING ORDER TO EASE THE DECODE
            char[] arr = dt.ToCharArray();
            Array.Reverse(arr);
            string reversestr = new string(arr);
            // Convert string to Base64 UTF-8
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(reversestr))
                                .TrimEnd('=')   // rimuove padding
                                .Replace('+', '-')  // sostituisce + con -
                                .Replace('/', '_'); // sostituisce / con _
            return "#" + b64;
        }

        /// <summary>
        /// Inverse of GenerateExt, used by BTN_Cmd_click to compare a code with the serial number:
        /// "#MzIx" decodes to "321", which reverses to "123". Every leading '#' is removed. A body
        /// shorter than 4 characters, or one that is not valid Base64, yields an empty string.
        /// </summary>
        private string DecodeExt(string encoded)
        {
            string b64 = encoded.TrimStart('#')
                                .Replace('-', '+')
                                .Replace('_', '/');

            // Add padding if it is necessary
            if (b64.Length < 4)
            {
                return ""; 
            }
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                return "";
            }
            // The bytes are read as UTF-8 to match GenerateExt, and the reversal undoes the one
            // made there.
            char[] arr = Encoding.UTF8.GetString(data).ToCharArray();
            Array.Reverse(arr);
            string reversestr = new string(arr);

            return reversestr;
        }
    }
}
