/*
 * Routes serial data between one TRX port and up to four CAT ports from a WPF window: each CAT
 * port's command is relayed to the TRX port, and the TRX port's reply is sent back to that CAT
 * port. The constructor lists the COM ports, loads the port names, enable flags and baud rate from
 * an XML file, and attaches one DataReceived handler per port. Start opens the checked ports at
 * the shared baud rate with 8 data bits, no parity, one stop bit and no handshake. A CAT handler
 * claims the single turn by setting its own active flag under turnLock, reads its bytes, writes
 * them to the TRX port and sets trxactive; the TRX handler then writes the reply to each CAT port
 * whose flag is set and clears all flags. These static flags, fromCat and catdelay are shared by
 * handlers running on serial event threads, while LED and monitor updates are posted to the UI
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace CAT_Router
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One SerialPort for the TRX side and one per CAT port. The objects live as long as the
        /// window, and Connect_Comms reconfigures and reopens them on each Start.
        /// </summary>
        SerialPort serialtrx = new SerialPort();
        SerialPort serial1 = new SerialPort();
        SerialPort serial2 = new SerialPort();
        SerialPort serial3 = new SerialPort();
        SerialPort serial4 = new SerialPort();

        /// <summary>
        /// One Random per CAT handler, used only by that handler for its wait steps of 2 to 19 ms
        /// (Next(2, 20) excludes 20), so waiting handlers poll at differing intervals.
        /// </summary>
        Random zufall1 = new Random();
        Random zufall2 = new Random();
        Random zufall3 = new Random();
        Random zufall4 = new Random();



        /// <summary>
        /// Port names as read from the XML file. The combo boxes get the same values, and Save
        /// writes back the combo text, not these fields.
        /// </summary>
        string portNameTx;
        string portName1;
        string portName2;
        string portName3;
        string portName4;
        /// <summary>
        /// Enable flags are kept as the strings "true" or "false", the same spelling the loader
        /// compares against and Save writes back into the file.
        /// </summary>
        string portTrxEnable;
        string port1Enable;
        string port2Enable;
        string port3Enable;
        string port4Enable;
        /// <summary>
        /// Serial settings read from the XML file. Only the baud value is shown, in cbox_Baudrate,
        /// and Connect_Comms reads the baud from that box.
        /// </summary>
        string baudRate;
        string parity;
        string dataBits;
        string stopBits;
        string handshake;

        /// <summary>
        /// Set by any failed open, read or write. btn_Start clears it before connecting and checks
        /// it afterwards to decide whether the router starts.
        /// </summary>
        public bool com_err;
        /// <summary>
        /// When set, each block a handler reads is echoed into tb_info, as hex when hexvalue is
        /// also set and as UTF-8 text otherwise.
        /// </summary>
        public bool monitor;
        public bool hexvalue;

        /// <summary>
        /// False while stopped. A handler that sees it false closes its own port instead of
        /// forwarding.
        /// </summary>
        static bool routerActive;
        /// <summary>
        /// Number 1 to 4 of the CAT port whose command was last written to the TRX port, and 0 once
        /// the reply has been passed on. It only labels monitor lines.
        /// </summary>
        static int fromCat;
        /// <summary>
        /// Milliseconds each handler sleeps before reading, set from the baud rate by catDelay. It
        /// stays 0 until a CAT port has been configured at least once.
        /// </summary>
        static int catdelay;

        /// <summary>
        /// Turn flags. A CAT handler sets its flag only after finding all five clear under
        /// turnLock, so normally at most one CAT flag is set; trxactive marks a write to the TRX
        /// port still waiting for its reply. They are volatile so the polling loops on other
        /// threads see each change.
        /// </summary>
        static volatile bool trxactive;
        static volatile bool cat1active;
        static volatile bool cat2active;
        static volatile bool cat3active;
        static volatile bool cat4active;
        /// <summary>
        /// Guards only the check and claim of the turn in the CAT handlers. The TRX handler and all
        /// releases clear flags without taking it.
        /// </summary>
        static object turnLock = new object();

        /// <summary>
        /// Per-port reentry guards, set while a handler for that port is running, so a further
        /// DataReceived event for the same port returns early and its bytes stay in the input
        /// buffer.
        /// </summary>
        static bool trxevent;
        static bool cat1event;
        static bool cat2event;
        static bool cat3event;
        static bool cat4event;

        /// <summary>
        /// Builds the port lists, applies the saved settings and wires the handlers. No port is
        /// opened here; that happens only on Start.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            string[] ArrayComPortsNames = null;
            int index = -1;

            string ComPortName = null;
            // Each list starts with a blank entry ahead of the real port names.
            cbox_Trxport.Items.Add(" ");
            cbox_Cat1.Items.Add(" ");
            cbox_Cat2.Items.Add(" ");
            cbox_Cat3.Items.Add(" ");
            cbox_Cat4.Items.Add(" ");
            // GetPortNames returns the names in no fixed order, and the loop below adds them in
            // that order. Only the preselected TRX name comes from the sorted array.
            ArrayComPortsNames = SerialPort.GetPortNames();
            if (ArrayComPortsNames.Length > 0)
            {
                // No port name equals the null ComPortName, so the loop ends only at the upper
                // bound and adds every name found to all five lists; for example, three ports give
                // index 0, 1 and 2.
                do
                {
                    index += 1;
                    cbox_Trxport.Items.Add(ArrayComPortsNames[index]);
                    cbox_Cat1.Items.Add(ArrayComPortsNames[index]);
                    cbox_Cat2.Items.Add(ArrayComPortsNames[index]);
                    cbox_Cat3.Items.Add(ArrayComPortsNames[index]);
                    cbox_Cat4.Items.Add(ArrayComPortsNames[index]);
                }
                while (!((ArrayComPortsNames[index] == ComPortName) || (index == ArrayComPortsNames.GetUpperBound(0))));
                // Sorting after the lists are filled changes only which name is taken as the
                // default below.
                Array.Sort(ArrayComPortsNames);

                if (index == ArrayComPortsNames.GetUpperBound(0))
                {
                    ComPortName = ArrayComPortsNames[0];
                }

                // The default TRX choice is the alphabetically first port, for example COM1 before
                // COM3. A PortName entry in the XML file overrides it.
                cbox_Trxport.Text = ArrayComPortsNames[0];
            }

            //-------------------------------------------------------------------------------
            // Routerparameter aus dem XML-File lesen
            XmlTextReader reader = null;
            // The path is resolved against the working directory: two levels up, then into Daten.
            // Starting the program from another folder makes the load fail into the catch below.
            try
            {
                // XmlTextReader mit der XML-Datei instanzieren
                reader = new XmlTextReader(@"..\..\Daten\XMLcom.xml");
                // With no resolver, DTDs or other external resources named in the file are not
                // fetched.
                reader.XmlResolver = null;
                // XML-Datei Element für Element auslesen
                while (reader.Read())
                {
                    // Ist der aktuelle Node ein Start-Node?
                    if (reader.IsStartElement())
                    {
                        // Inhalte abhängig vom Node-Typ darstellen
                        if (reader.IsEmptyElement)
                        {
                            // Each empty element, for example <Parity/>, shows this message once
                            // and leaves its setting unset. Reading then continues with the next
                            // node.
                            MessageBox.Show(@"Error ..\..\Daten\XMLcom.xml :: Parameterdatei nicht gefunden !", "Error!");
                        }
                        else
                        {
                            // Element names are matched case-sensitively. Unknown elements are
                            // skipped, and a repeated element overwrites the earlier value.
                            switch (reader.Name)
                            {
                                // Each case stores the element text and mirrors it into the
                                // matching control, which is what Connect_Comms and Save read
                                // later.
                                case "PortName":
                                    {
                                        portNameTx = reader.ReadString();
                                        cbox_Trxport.Text = portNameTx;
                                        break;
                                    }
                                case "PortName1":
                                    {
                                        portName1 = reader.ReadString();
                                        cbox_Cat1.Text = portName1;
                                        break;
                                    }
                                case "PortName2":
                                    {
                                        portName2 = reader.ReadString();
                                        cbox_Cat2.Text = portName2;
                                        break;
                                    }
                                case "PortName3":
                                    {
                                        portName3 = reader.ReadString();
                                        cbox_Cat3.Text = portName3;
                                        break;
                                    }
                                case "PortName4":
                                    {
                                        portName4 = reader.ReadString();
                                        cbox_Cat4.Text = portName4;
                                        break;
                                    }
                                case "PortTrxEnable":
                                    {
                                        portTrxEnable = reader.ReadString();
                                        // Only the exact lower-case text "true" checks the box.
                                        // "True", a blank or any other text unchecks it.
                                        if (portTrxEnable == "true")
                                        {
                                            check_Trx.IsChecked = true;
                                        }
                                        else
                                        {
                                            check_Trx.IsChecked = false;
                                        }
                                        break;
                                    }
                                case "Port1Enable":
                                    {
                                        port1Enable = reader.ReadString();
                                        if (port1Enable == "true")
                                        {
                                            check_Cat1.IsChecked = true;
                                        }
                                        else
                                        {
                                            check_Cat1.IsChecked = false;
                                        }
                                        break;
                                    }
                                case "Port2Enable":
                                    {
                                        port2Enable = reader.ReadString();
                                        if (port2Enable == "true")
                                        {
                                            check_Cat2.IsChecked = true;
                                        }
                                        else
                                        {
                                            check_Cat2.IsChecked = false;
                                        }
                                        break;
                                    }
                                case "Port3Enable":
                                    {
                                        port3Enable = reader.ReadString();
                                        if (port3Enable == "true")
                                        {
                                            check_Cat3.IsChecked = true;
                                        }
                                        else
                                        {
                                            check_Cat3.IsChecked = false;
                                        }
                                        break;
                                    }
                                case "Port4Enable":
                                    {
                                        port4Enable = reader.ReadString();
                                        if (port4Enable == "true")
                                        {
                                            check_Cat4.IsChecked = true;
                                        }
                                        else
                                        {
                                            check_Cat4.IsChecked = false;
                                        }
                                        break;
                                    }
                                case "BaudRate":
                                    {
                                        baudRate = reader.ReadString();
                                        // The baud text goes straight into the box. Connect_Comms
                                        // parses it later with Convert.ToInt32.
                                        cbox_Baudrate.Text = baudRate;
                                        break;
                                    }
                                case "Parity":
                                    {
                                        parity = reader.ReadString();
                                        break;
                                    }
                                case "DataBits":
                                    {
                                        dataBits = reader.ReadString();
                                        break;
                                    }
                                case "StopBits":
                                    {
                                        stopBits = reader.ReadString();
                                        break;
                                    }
                                case "Handshake":
                                    {
                                        handshake = reader.ReadString();
                                        break;
                                    }
                                default: break;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Without the file the window opens with empty settings.
                MessageBox.Show(@"Error ..\..\Daten\XMLcom.xml :: " + ex.Message, "Error!");
            }
            finally
            {
                // XmlTextReader schliessen
                if (reader != null)
                    reader.Close();
            }

            //----------------------------


            routerActive = false;

            // COM ports
            serialtrx.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandlerTrx);
            // Each port's handler is attached once for the window's lifetime. Connect_Comms closes
            // and reopens the same SerialPort objects, so no handler is added twice across Start
            // and Stop.
            serial1.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandlerCat1);
            serial2.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandlerCat2);
            serial3.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandlerCat3);
            serial4.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandlerCat4);


            // Sets the initial status text.
            init_win();
        }
        // Received Port Trx Data
        private async void DataReceivedHandlerTrx(object sender, SerialDataReceivedEventArgs e)
        {

            // An event that arrives while trxevent is set resets the flag and returns without
            // reading. Its bytes stay in the input buffer, so the handler already running picks
            // them up after its delay.
            if (trxevent)
            {
                trxevent = false;
                return;
            }

            trxevent = true;

            // Waiting catdelay ms first lets the rest of a reply arrive so it is read as one
            // block. At 9600 baud the wait is 100 ms, about 96 characters at 10 bits each.
            Thread.Sleep(catdelay);
            // The LED flash runs on its own short thread, so its 100 ms sleep does not delay
            // forwarding.
            new Thread(new ThreadStart(LedtxOn)).Start();



            SerialPort sp = (SerialPort)sender;

            // Data arriving after Stop closes every port, unless a CAT port is still marked as
            // waiting; in that case the reply is still passed on.
            if (!routerActive && !cat1active && !cat2active && !cat3active && !cat4active)
            {
                Close_Comms();
                trxactive = false;
                trxevent = false;
                return;
            }

            if (!serialtrx.IsOpen)
            {
                return;
            }

            try
            {

                // An event with nothing to read releases the turn for every port, so a waiting CAT
                // handler can go ahead.
                if (sp.BytesToRead == 0)
                {
                    trxevent = false;
                    trxactive = false;
                    cat1active = false;
                    cat2active = false;
                    cat3active = false;
                    cat4active = false;
                    return;
                }



            }
            catch (Exception ex)
            {
                com_err = true;
                // MessageBox.Show blocks this serial event thread until it is dismissed. The turn
                // flags stay as they are both during and after the message.
                MessageBox.Show("Error 0 bytes reading from serial port TRX :: " + ex.Message, "Error!");
                trxevent = false;
                return;
            }

            // The buffer is sized from one snapshot of BytesToRead. Bytes that arrive after the
            // snapshot wait for the next event.
            byte[] data = new byte[sp.BytesToRead];

            try
            {
                sp.Read(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                com_err = true;
                MessageBox.Show("Error reading from serial port TRX :: " + ex.Message, "Error!");
                trxevent = false;
                return;
            }
            // The monitor line is labelled with the CAT number the reply belongs to; for example,
            // three bytes in hex mode after CAT2's command give "S 01-02-03 2".
            if (monitor)
            {
                if (hexvalue)
                {
                    Cat_Trx(BitConverter.ToString(data), fromCat);
                }
                else
                {
                    Cat_Trx(Encoding.UTF8.GetString(data, 0, data.Length), fromCat);
                }
            }


            // The reply goes to each CAT port whose flag is set. Normally only the port that sent
            // the command holds a flag, so the other CAT ports do not receive this reply.
            if (cat1active)
            {
                // If the waiting port has been closed, this port's turn and the TRX state are
                // cleared and the handler returns without trying the remaining ports.
                if (!serial1.IsOpen)
                {
                    fromCat = 0;
                    trxactive = false;
                    trxevent = false;

                    cat1active = false;
                    return;
                }
                try
                {
                    serial1.Write(data, 0, data.Length);


                }
                catch (Exception ex)
                {
                    // A failed write is reported but does not end the handler. The remaining ports
                    // are still tried, and the turn is released at the end.
                    com_err = true;
                    MessageBox.Show("Error writing to serial port CAT1 :: " + ex.Message, "Error!");
                }
            }
            if (cat2active)
            {
                if (!serial2.IsOpen)
                {
                    fromCat = 0;
                    trxactive = false;
                    trxevent = false;

                    cat2active = false;
                    return;
                }
                try
                {
                    serial2.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error writing to serial port CAT2 :: " + ex.Message, "Error!");
                }
            }
            if (cat3active)
            {
                if (!serial3.IsOpen)
                {
                    fromCat = 0;
                    trxactive = false;
                    trxevent = false;

                    cat3active = false;
                    return;
                }
                try
                {
                    serial3.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error writing to serial port CAT3 :: " + ex.Message, "Error!");
                }
            }

            if (cat4active)
            {
                if (!serial4.IsOpen)
                {
                    fromCat = 0;
                    trxactive = false;
                    trxevent = false;

                    cat4active = false;
                    return;
                }
                try
                {
                    serial4.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error writing to serial port CAT4 :: " + ex.Message, "Error!");
                }
            }
            // Clearing every flag ends the exchange. The next CAT handler looping under turnLock
            // sees all flags clear and claims the turn.
            fromCat = 0;
            trxactive = false;
            trxevent = false;

            cat1active = false;
            cat2active = false;
            cat3active = false;
            cat4active = false;
        }

        // Received Port Cat 1 Data
        private async void DataReceivedHandlerCat1(object sender, SerialDataReceivedEventArgs e)
        {

            // Returns at once if this port already holds the turn or another event for it is being
            // handled. Those bytes stay in the buffer until a later read.
            if (cat1active | cat1event)
            {
                return;
            }

            // Set before waiting, so events raised while this handler sleeps in the turn loop
            // return early.
            cat1event = true;

            // Only one port may hold the turn at a time. The check and the claim are made under
            // turnLock, so two ports cannot take the turn together; the others wait for the lock.
            lock (turnLock)
            {
                // Sleeping inside the lock keeps the other CAT handlers queued on turnLock. The
                // turn is still released, because the TRX handler and Stop clear flags without
                // taking the lock.
                while (trxactive | cat1active | cat2active | cat3active | cat4active)
                {
                    Thread.Sleep(zufall1.Next(2, 20));
                }

                // The turn is claimed before the delay. It stays claimed until the TRX handler
                // forwards the reply and clears it, or until this handler has nothing to send.
                cat1active = true;
            }
            // The delay after claiming lets the whole command reach the buffer before BytesToRead
            // is taken.
            Thread.Sleep(catdelay);

            new Thread(new ThreadStart(Led1On)).Start();

            // Each early exit below clears both this port's turn and its event flag. A turn flag
            // left set would keep the other CAT handlers looping.
            if (!serial1.IsOpen)
            {
                cat1active = false;
                cat1event = false;
                return;
            }


            SerialPort sp = (SerialPort)sender;

            // After Stop, a late event closes only this CAT port.
            if (!routerActive)
            {
                serial1.Close();
                cat1active = false;
                cat1event = false;
                return;
            }

            // Nothing to send to the radio, so the turn is released again.
            if (sp.BytesToRead == 0)
            {
                cat1active = false;
                cat1event = false;
                return;
            }

            byte[] data = new byte[sp.BytesToRead];
            try
            {
                sp.Read(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                com_err = true;
                MessageBox.Show("Error reading from serial port CAT1 :: " + ex.Message, "Error!");
                cat1active = false;
                cat1event = false;
                return;
            }
            // The monitor line is "R <data> 1". In text mode the bytes are decoded as UTF-8, so
            // bytes that are not valid UTF-8 show as replacement characters.
            if (monitor)
            {
                if (hexvalue)
                {
                    Cat_Cat(BitConverter.ToString(data), 1);
                }
                else
                {
                    Cat_Cat(Encoding.UTF8.GetString(data, 0, data.Length), 1);
                }
            }

            if (serialtrx.IsOpen)
            {
                // This second wait usually passes at once, since the turn was claimed only while
                // trxactive was clear.
                while (trxactive)
                {
                    Thread.Sleep(zufall1.Next(2, 20));
                }
                try
                {
                    // Setting trxactive before the write keeps the TRX port marked busy until the
                    // TRX handler clears it after the reply.
                    trxactive = true;

                    serialtrx.Write(data, 0, data.Length);
                    // fromCat tells the TRX handler which number to put on the reply's monitor
                    // line.
                    fromCat = 1;

                }
                catch (Exception ex)
                {
                    // A failed write closes the TRX port and releases the turn. Later commands are
                    // then read but not forwarded until Start is pressed again.
                    serialtrx.Close();
                    trxactive = false;
                    cat1active = false;
                    com_err = true;
                    MessageBox.Show("Error writing to serial port TRX :: " + ex.Message, "Error!");
                }
            }
            else
            {
                // With the TRX port closed, the command just read is dropped and the turn is
                // released.
                cat1active = false;
            }
            // Only the event guard is cleared on success. cat1active stays set, so further events
            // from this port return early until the reply clears it.
            cat1event = false;
        }

        // Received Port Cat 2 Data
        private async void DataReceivedHandlerCat2(object sender, SerialDataReceivedEventArgs e)
        {
            // Same sequence as the CAT1 handler, using serial2, zufall2, the cat2 flags and
            // monitor number 2.
            if (cat2active | cat2event)
            {
                return;
            }

            cat2event = true;

            // The claim protocol is repeated in each of the four CAT handlers, so any change to it
            // has to be made in all four alike.
            lock (turnLock)
            {
                while (trxactive | cat1active | cat2active | cat3active | cat4active)
                {
                    Thread.Sleep(zufall2.Next(2, 20));
                }
                cat2active = true;
            }
            Thread.Sleep(catdelay);
            new Thread(new ThreadStart(Led2On)).Start();

            if (!serial2.IsOpen)
            {
                cat2active = false;
                cat2event = false;
                return;
            }


            SerialPort sp = (SerialPort)sender;

            if (!routerActive)
            {
                serial2.Close();
                cat2active = false;
                cat2event = false;
                return;
            }

            if (sp.BytesToRead == 0)
            {
                cat2active = false;
                cat2event = false;
                return;
            }

            byte[] data = new byte[sp.BytesToRead];
            try
            {
                sp.Read(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                com_err = true;
                MessageBox.Show("Error reading from serial port CAT2 :: " + ex.Message, "Error!");
                cat2active = false;
                cat2event = false;
                return;
            }
            if (monitor)
            {
                if (hexvalue)
                {
                    Cat_Cat(BitConverter.ToString(data), 2);
                }
                else
                {
                    Cat_Cat(Encoding.UTF8.GetString(data, 0, data.Length), 2);
                }
            }

            // If the TRX port is closed, the bytes read are discarded and the turn is given back.
            if (serialtrx.IsOpen)
            {
                while (trxactive)
                {
                    Thread.Sleep(zufall2.Next(2, 20));
                }
                try
                {
                    trxactive = true;

                    serialtrx.Write(data, 0, data.Length);
                    fromCat = 2;

                }
                catch (Exception ex)
                {
                    serialtrx.Close();
                    trxactive = false;
                    cat2active = false;
                    com_err = true;
                    MessageBox.Show("Error writing to serial port TRX :: " + ex.Message, "Error!");
                }
            }
            else
            {
                cat2active = false;
            }
            cat2event = false;
        }

        // Received Port Cat 3 Data
        private async void DataReceivedHandlerCat3(object sender, SerialDataReceivedEventArgs e)
        {
            // Mirrors the CAT1 handler for serial3 and monitor number 3.
            if (cat3active | cat3event)
            {
                return;
            }

            cat3event = true;
            lock (turnLock)
            {
                // With several ports queued, the one that has acquired turnLock goes next, not the
                // one with the shortest random step.
                while (trxactive | cat1active | cat2active | cat3active | cat4active)
                {
                    Thread.Sleep(zufall3.Next(2, 20));
                }

                cat3active = true;
            }
            Thread.Sleep(catdelay);
            new Thread(new ThreadStart(Led3On)).Start();

            if (!serial3.IsOpen)
            {
                cat3active = false;
                cat3event = false;
                return;
            }

            SerialPort sp = (SerialPort)sender;

            if (!routerActive)
            {
                serial3.Close();
                cat3active = false;
                cat3event = false;
                return;
            }

            if (sp.BytesToRead == 0)
            {
                cat3active = false;
                cat3event = false;
                return;
            }

            byte[] data = new byte[sp.BytesToRead];
            try
            {
                sp.Read(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                com_err = true;
                MessageBox.Show("Error reading from serial port CAT3 :: " + ex.Message, "Error!");
                cat3active = false;
                cat3event = false;
                return;
            }
            if (monitor)
            {
                if (hexvalue)
                {
                    Cat_Cat(BitConverter.ToString(data), 3);
                }
                else
                {
                    Cat_Cat(Encoding.UTF8.GetString(data, 0, data.Length), 3);
                }
            }

            if (serialtrx.IsOpen)
            {
                while (trxactive)
                {
                    Thread.Sleep(zufall3.Next(2, 20));
                }
                try
                {
                    trxactive = true;

                    serialtrx.Write(data, 0, data.Length);
                    fromCat = 3;

                }
                catch (Exception ex)
                {
                    serialtrx.Close();
                    trxactive = false;
                    cat3active = false;
                    com_err = true;
                    MessageBox.Show("Error writing to serial port TRX :: " + ex.Message, "Error!");
                }
            }
            else
            {
                cat3active = false;
            }
            cat3event = false;
        }

        // Received Port Cat 4 Data
        private async void DataReceivedHandlerCat4(object sender, SerialDataReceivedEventArgs e)
        {
            // Same steps as the CAT1 handler, for serial4 and monitor number 4.
            if (cat4active | cat4event)
            {
                return;
            }

            cat4event = true;

            lock (turnLock)
            {
                while (trxactive | cat1active | cat2active | cat3active | cat4active)
                {
                    Thread.Sleep(zufall4.Next(2, 20));
                }

                cat4active = true;
            }
            Thread.Sleep(catdelay);
            // The LED thread starts before the port checks, so the LED flashes even when the event
            // is then dropped.
            new Thread(new ThreadStart(Led4On)).Start();


            if (!serial4.IsOpen)
            {
                cat4active = false;
                cat4event = false;
                return;
            }

            SerialPort sp = (SerialPort)sender;

            if (!routerActive)
            {
                serial4.Close();
                cat4active = false;
                cat4event = false;
                return;
            }

            if (sp.BytesToRead == 0)
            {
                cat4active = false;
                cat4event = false;
                return;
            }

            byte[] data = new byte[sp.BytesToRead];
            try
            {
                sp.Read(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                com_err = true;
                MessageBox.Show("Error reading from serial port CAT4 :: " + ex.Message, "Error!");
                cat4active = false;
                cat4event = false;
                return;
            }
            if (monitor)
            {
                if (hexvalue)
                {
                    Cat_Cat(BitConverter.ToString(data), 4);
                }
                else
                {
                    Cat_Cat(Encoding.UTF8.GetString(data, 0, data.Length), 4);
                }
            }

            if (serialtrx.IsOpen)
            {
                while (trxactive)
                {
                    Thread.Sleep(zufall4.Next(2, 20));
                }
                try
                {
                    trxactive = true;

                    serialtrx.Write(data, 0, data.Length);
                    fromCat = 4;

                }
                catch (Exception ex)
                {
                    serialtrx.Close();
                    trxactive = false;
                    cat4active = false;
                    com_err = true;
                    MessageBox.Show("Error writing to serial port TRX :: " + ex.Message, "Error!");
                }
            }
            else
            {
                cat4active = false;
            }
            cat4event = false;
        }

        /// <summary>
        /// Configures and opens each checked port from the current control values and leaves
        /// unchecked ports as they are. A failed open is recorded in com_err and reported, the next
        /// port is still tried, and btn_Start then closes everything.
        /// </summary>
        void Connect_Comms()
        {
            if (check_Trx.IsChecked == true)
            {
                // An open port is flushed and closed first, because SerialPort does not allow
                // PortName to change while the port is open.
                if (serialtrx.IsOpen)
                {
                    serialtrx.DiscardInBuffer();
                    serialtrx.DiscardOutBuffer();
                    serialtrx.Close();
                }
                trxactive = false;
                serialtrx.PortName = cbox_Trxport.Text;
                // Convert.ToInt32 throws if the baud box is empty or not a number. This call is
                // not inside the try block; btn_Start_click catches it as a COM error.
                serialtrx.BaudRate = Convert.ToInt32(cbox_Baudrate.Text);
                // Every port uses fixed 8N1 framing with no handshake; only the port name and the
                // baud value vary.
                serialtrx.Handshake = Handshake.None;
                serialtrx.Parity = Parity.None;
                serialtrx.DataBits = 8;
                serialtrx.StopBits = StopBits.One;
                try
                {
                    serialtrx.Open();
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error opening serial port TRX :: " + ex.Message, "Error!");
                }
            }
            if (check_Cat1.IsChecked == true)
            {
                if (serial1.IsOpen)
                {
                    serial1.DiscardInBuffer();
                    serial1.DiscardOutBuffer();
                    serial1.Close();
                }
                // Clearing the flag here releases a turn left over from the previous run.
                cat1active = false;
                serial1.PortName = cbox_Cat1.Text;
                // All five ports share the single baud box value.
                serial1.BaudRate = Convert.ToInt32(cbox_Baudrate.Text);
                serial1.Handshake = Handshake.None;
                serial1.Parity = Parity.None;
                serial1.DataBits = 8;
                serial1.StopBits = StopBits.One;
                // catdelay is recomputed from each CAT port's baud. With one shared baud every
                // call gives the same value, and with no CAT port checked catdelay keeps its
                // previous value.
                catDelay(serial1.BaudRate);
                try
                {
                    serial1.Open();
                }

                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error opening serial port CAT1 :: " + ex.Message, "Error!");
                }
            }
            if (check_Cat2.IsChecked == true)
            {
                if (serial2.IsOpen)
                {
                    serial2.DiscardInBuffer();
                    serial2.DiscardOutBuffer();
                    serial2.Close();
                }
                cat2active = false;
                serial2.PortName = cbox_Cat2.Text;
                serial2.BaudRate = Convert.ToInt32(cbox_Baudrate.Text);
                serial2.Handshake = Handshake.None;
                serial2.Parity = Parity.None;
                serial2.DataBits = 8;
                serial2.StopBits = StopBits.One;
                catDelay(serial2.BaudRate);
                try
                {
                    serial2.Open();
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error opening serial port CAT2 :: " + ex.Message, "Error!");
                }
            }
            if (check_Cat3.IsChecked == true)
            {
                if (serial3.IsOpen)
                {
                    serial3.DiscardInBuffer();
                    serial3.DiscardOutBuffer();
                    serial3.Close();
                }
                cat3active = false;
                serial3.PortName = cbox_Cat3.Text;
                serial3.BaudRate = Convert.ToInt32(cbox_Baudrate.Text);
                serial3.Handshake = Handshake.None;
                serial3.Parity = Parity.None;
                serial3.DataBits = 8;
                serial3.StopBits = StopBits.One;
                catDelay(serial3.BaudRate);
                try
                {
                    serial3.Open();
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error opening serial port CAT3 :: " + ex.Message, "Error!");
                }
            }
            if (check_Cat4.IsChecked == true)
            {
                if (serial4.IsOpen)
                {
                    serial4.DiscardInBuffer();
                    serial4.DiscardOutBuffer();
                    serial4.Close();
                }
                cat4active = false;
                serial4.PortName = cbox_Cat4.Text;
                serial4.BaudRate = Convert.ToInt32(cbox_Baudrate.Text);
                serial4.Handshake = Handshake.None;
                serial4.Parity = Parity.None;
                serial4.DataBits = 8;
                serial4.StopBits = StopBits.One;
                catDelay(serial4.BaudRate);
                try
                {
                    serial4.Open();
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error opening serial port CAT4 :: " + ex.Message, "Error!");
                }
            }
        }
        /// <summary>
        /// Maps the baud rate to the pre-read delay in ms. Each listed rate allows about 96 to 115
        /// characters at 10 bits per character: 9600 baud is 960 characters per second, so 100 ms
        /// covers 96; 115200 is 11520 per second, so 10 ms covers about 115. Any other rate, for
        /// example 4800, falls back to 100 ms.
        /// </summary>
        void catDelay(Int32 baud)
        {
            switch (baud)
            {
                case 9600: { catdelay = 100; break; }
                case 19200: { catdelay = 50; break; }
                case 38400: { catdelay = 25; break; }
                case 57600: { catdelay = 20; break; }
                case 115200: { catdelay = 10; break; }
                default: catdelay = 100; break;
            }
        }


        /// <summary>
        /// Flushes both buffers and closes each open port, CAT ports first and the TRX port last.
        /// It leaves the turn flags and routerActive alone, so callers clear those. The TRX handler
        /// also calls it from its serial event thread.
        /// </summary>
        void Close_Comms()
        {
            if (serial1.IsOpen)
            {
                serial1.DiscardInBuffer();
                serial1.DiscardOutBuffer();
                serial1.Close();
            }
            if (serial2.IsOpen)
            {
                serial2.DiscardInBuffer();
                serial2.DiscardOutBuffer();
                serial2.Close();
            }
            if (serial3.IsOpen)
            {
                serial3.DiscardInBuffer();
                serial3.DiscardOutBuffer();
                serial3.Close();
            }
            if (serial4.IsOpen)
            {
                serial4.DiscardInBuffer();
                serial4.DiscardOutBuffer();
                serial4.Close();
            }


            if (serialtrx.IsOpen)
            {
                serialtrx.DiscardInBuffer();
                serialtrx.DiscardOutBuffer();
                serialtrx.Close();
            }
        }

        private void Btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            // routerActive has to be false before the save call, because btn_Save_click writes
            // nothing while the router runs. Clearing it also makes late handlers close their
            // ports instead of forwarding.
            routerActive = false;
            Close_Comms();
            // Saves the current control values before the window closes.
            btn_Save_click(sender, new RoutedEventArgs());
            this.Close();
        }

        private void btn_Save_click(object sender, RoutedEventArgs e)
        {
            if (!routerActive)
            {
                // Uses the same relative path as the loader. The file must already exist, because
                // it is loaded and edited, not created.
                string comFileName = @"..\..\Daten\XMLcom.xml";
                XmlDocument comDat = new XmlDocument();
                comDat.XmlResolver = null;
                try
                {
                    comDat.Load(comFileName);
                }
                catch (Exception ex)
                {
                    // If loading fails, nothing is written and the file keeps its old contents.
                    MessageBox.Show("Error " + comFileName + " :: " + ex.Message, "Error!");
                    return;
                }

                XmlElement r = comDat.DocumentElement;
                // SelectNodes with a plain name matches only direct children of the root with
                // exactly that name, so "PortName" does not match "PortName1". A missing element
                // is not added, and that setting is not saved.
                foreach (XmlNode node in r.SelectNodes("PortName"))
                {
                    node.InnerText = cbox_Trxport.Text;
                    // The whole document is saved after each changed node, so one save writes the
                    // file once per matched element.
                    comDat.Save(comFileName);
                }
                foreach (XmlNode node in r.SelectNodes("BaudRate"))
                {
                    node.InnerText = cbox_Baudrate.Text;
                    comDat.Save(comFileName);
                }

                foreach (XmlNode node in r.SelectNodes("PortName1"))
                {
                    node.InnerText = cbox_Cat1.Text;
                    comDat.Save(comFileName);
                }

                foreach (XmlNode node in r.SelectNodes("PortName2"))
                {
                    node.InnerText = cbox_Cat2.Text;
                    comDat.Save(comFileName);
                }
                foreach (XmlNode node in r.SelectNodes("PortName3"))
                {
                    node.InnerText = cbox_Cat3.Text;
                    comDat.Save(comFileName);
                }
                foreach (XmlNode node in r.SelectNodes("PortName4"))
                {
                    node.InnerText = cbox_Cat4.Text;
                    comDat.Save(comFileName);
                }


                // Enable values come from the string fields, not the checkboxes. The fields hold
                // whatever the loader or the checkbox handlers set last.
                foreach (XmlNode node in r.SelectNodes("PortTrxEnable"))
                {
                    node.InnerText = portTrxEnable;
                    comDat.Save(comFileName);
                }

                foreach (XmlNode node in r.SelectNodes("Port1Enable"))
                {
                    node.InnerText = port1Enable;
                    comDat.Save(comFileName);
                }

                foreach (XmlNode node in r.SelectNodes("Port2Enable"))
                {
                    node.InnerText = port2Enable;
                    comDat.Save(comFileName);
                }

                foreach (XmlNode node in r.SelectNodes("Port3Enable"))
                {
                    node.InnerText = port3Enable;
                    comDat.Save(comFileName);
                }

                foreach (XmlNode node in r.SelectNodes("Port4Enable"))
                {
                    node.InnerText = port4Enable;
                    comDat.Save(comFileName);
                }
            }
        }


        private void Check_Trx_checked(object sender, RoutedEventArgs e)
        {
            // Changes are ignored while the router runs, so the stored flag and the box states
            // stay as they were at Start.
            if (!routerActive)
            {
                // Checking the TRX box locks the TRX port box and the baud box together.
                cbox_Trxport.IsEnabled = false;
                portTrxEnable = "true";
                cbox_Baudrate.IsEnabled = false;
            }
        }

        private void Check_Trx_unchecked(object sender, RoutedEventArgs e)
        {
            if (!routerActive)
            {
                cbox_Trxport.IsEnabled = true;
                portTrxEnable = "false";
                cbox_Baudrate.IsEnabled = true;
            }
        }

        private void Check_Cat1_checked(object sender, RoutedEventArgs e)
        {
            // CAT checkboxes update their flag whether or not the router runs. While it runs,
            // Start has already disabled these checkboxes.
            port1Enable = "true";
            cbox_Cat1.IsEnabled = false;
        }


        private void Check_Cat1_unchecked(object sender, RoutedEventArgs e)
        {
            port1Enable = "false";
            cbox_Cat1.IsEnabled = true;
        }

        private void Check_Cat2_checked(object sender, RoutedEventArgs e)
        {
            port2Enable = "true";
            cbox_Cat2.IsEnabled = false;
        }

        private void Check_Cat2_unchecked(object sender, RoutedEventArgs e)
        {
            port2Enable = "false";
            cbox_Cat2.IsEnabled = true;
        }

        private void Check_Cat3_checked(object sender, RoutedEventArgs e)
        {
            port3Enable = "true";
            cbox_Cat3.IsEnabled = false;
        }

        private void Check_Cat3_unchecked(object sender, RoutedEventArgs e)
        {
            port3Enable = "false";
            cbox_Cat3.IsEnabled = true;
        }

        private void Check_Cat4_checked(object sender, RoutedEventArgs e)
        {
            port4Enable = "true";
            cbox_Cat4.IsEnabled = false;
        }

        private void Check_Cat4_unchecked(object sender, RoutedEventArgs e)
        {
            port4Enable = "false";
            cbox_Cat4.IsEnabled = true;
        }
        /// <summary>
        /// Start is accepted only if every enabled port opened. On a failure the error is shown,
        /// the ports that did open are closed again, com_err is reset for the next try, and the
        /// router stays stopped.
        /// </summary>
        private void btn_Start_click(object sender, RoutedEventArgs e)
        {
            if (!routerActive)
            {
                // Reset first, because Connect_Comms only ever sets com_err and never clears it.
                com_err = false;
                try
                {
                    // A parse error from the baud box escapes Connect_Comms and is caught here, as
                    // is any other exception not caught around Open.
                    Connect_Comms();
                }
                catch (Exception ex)
                {
                    com_err = true;
                    MessageBox.Show("Error opening serial ports :: " + ex.Message, "Error!");
                }
                if (com_err)
                {
                    // Ports that opened before the failure are closed, so a failed Start leaves no
                    // port open.
                    Close_Comms();
                    tbl_info.Text = "COM-Error !!!";
                    tbl_info.Foreground = Brushes.OrangeRed;
                    com_err = false;
                    return;
                }

                // From here on the handlers forward data instead of closing their ports.
                routerActive = true;


                // The same button toggles, so the next click takes the Stop branch.
                btn_Start.Content = "Stop";
                btn_Start.Foreground = Brushes.Red;

                // The checkboxes and CAT port boxes are locked while running. The TRX port box is
                // not in this list and keeps the state the TRX checkbox gave it.
                check_Trx.IsEnabled = false;
                check_Cat1.IsEnabled = false;
                check_Cat2.IsEnabled = false;
                check_Cat3.IsEnabled = false;
                check_Cat4.IsEnabled = false;

                cbox_Baudrate.IsEnabled = false;
                cbox_Cat1.IsEnabled = false;
                cbox_Cat2.IsEnabled = false;
                cbox_Cat3.IsEnabled = false;
                cbox_Cat4.IsEnabled = false;

                tbl_info.Text = "Router started";
                tbl_info.Foreground = Brushes.Green;

                cbox_Trxport.Foreground = Brushes.Black;

                cbox_Baudrate.Foreground = Brushes.Black;
                cbox_Cat1.Foreground = Brushes.Black;
                cbox_Cat2.Foreground = Brushes.Black;
                cbox_Cat3.Foreground = Brushes.Black;
                cbox_Cat4.Foreground = Brushes.Black;
            }
            else
            {
                // routerActive is cleared before the ports close, so a handler running at that
                // moment takes its Stop path.
                routerActive = false;
                btn_Start.Content = "Start";
                btn_Start.Foreground = Brushes.Black;

                check_Trx.IsEnabled = true;
                check_Cat1.IsEnabled = true;
                check_Cat2.IsEnabled = true;
                check_Cat3.IsEnabled = true;
                check_Cat4.IsEnabled = true;

                cbox_Baudrate.IsEnabled = true;
                cbox_Cat1.IsEnabled = true;
                cbox_Cat2.IsEnabled = true;
                cbox_Cat3.IsEnabled = true;
                cbox_Cat4.IsEnabled = true;

                Close_Comms();

                tbl_info.Text = "Router stopped";
                tbl_info.Foreground = Brushes.Red;

                // Clearing every turn flag releases a turn still held by a CAT port whose command
                // got no reply. Otherwise that flag would keep the other CAT handlers waiting.
                trxactive = false;
                cat1active = false;
                cat2active = false;
                cat3active = false;
                cat4active = false;

                // The setting boxes show gray text while stopped; Start turns it black.
                cbox_Trxport.Foreground = Brushes.Gray;
                cbox_Baudrate.Foreground = Brushes.Gray;
                cbox_Cat1.Foreground = Brushes.Gray;
                cbox_Cat2.Foreground = Brushes.Gray;
                cbox_Cat3.Foreground = Brushes.Gray;
                cbox_Cat4.Foreground = Brushes.Gray;
            }
        }

        private void init_win()
        {
            // The status text stays until the first Start or a COM error replaces it.
            tbl_info.Text = "Router initialized ";
            tbl_info.Foreground = Brushes.Black;
        }
        public void Led1On()
        {
            // Runs on its own thread, and UI elements can only be changed on the dispatcher
            // thread, so both colour changes are queued with BeginInvoke. SystemIdle is the lowest
            // priority, so they run once the UI is otherwise idle.
            Dispatcher.BeginInvoke((Action)(async () => {
                led_cat1.Fill = Brushes.Green;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);

            // The 100 ms sleep runs on this worker thread and spaces the green and gray requests.
            // If the UI is busy, both may still run close together.
            Thread.Sleep(100);

            Dispatcher.BeginInvoke((Action)(async () => {
                led_cat1.Fill = Brushes.LightGray;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);


        }
        public void Led2On()
        {
            Dispatcher.BeginInvoke((Action)(async () => {
                led_cat2.Fill = Brushes.Green;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);

            Thread.Sleep(100);

            Dispatcher.BeginInvoke((Action)(async () => {
                // Unlike the other LED methods, this gray update waits another 100 ms, and that
                // wait runs on the UI thread.
                Thread.Sleep(100);
                led_cat2.Fill = Brushes.LightGray;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);



        }
        public void Led3On()
        {
            Dispatcher.BeginInvoke((Action)(async () => {
                led_cat3.Fill = Brushes.Green;

            }), System.Windows.Threading.DispatcherPriority.SystemIdle);

            Thread.Sleep(100);

            Dispatcher.BeginInvoke((Action)(async () => {
                led_cat3.Fill = Brushes.LightGray;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);

        }
        public void Led4On()
        {
            Dispatcher.BeginInvoke((Action)(async () => {
                led_cat4.Fill = Brushes.Green;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);
            Thread.Sleep(100);
            Dispatcher.BeginInvoke((Action)(async () => {
                led_cat4.Fill = Brushes.LightGray;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);

        }
        public void LedtxOn()
        {
            Dispatcher.BeginInvoke((Action)(async () => {
                // The TRX LED flashes red, while the CAT LEDs flash green.
                led_cattx.Fill = Brushes.Red;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);
            Thread.Sleep(100);
            Dispatcher.BeginInvoke((Action)(async () => {
                led_cattx.Fill = Brushes.LightGray;
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);

        }
        public void Cat_Trx(string cat_trx, int from_Cat)    //Schreibt Parameter in tb_info
        {
            // Runs on the UI thread. Before appending, the first line is cut off while the box
            // holds more than 50 lines; GetLineLength counts the line break, so each pass removes
            // one whole line.
            Dispatcher.BeginInvoke((Action)(async () => {
                while (tb_info.LineCount > 50)
                {
                    tb_info.Text = tb_info.Text.Remove(0, tb_info.GetLineLength(0));
                }
                // The line format is "S <data> <n>", for example "S 01-02-03 2" in hex mode. n is
                // fromCat, which is 0 when no CAT port was waiting.
                tb_info.Text += "S " + cat_trx + " " + String.Format("{0}{1}", from_Cat, Environment.NewLine);
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);
        }
        public void Cat_Cat(string cat_trx, int from_Cat)    //Schreibt Parameter in tb_info
        {
            Dispatcher.BeginInvoke((Action)(async () => {
                while (tb_info.LineCount > 50)
                {
                    tb_info.Text = tb_info.Text.Remove(0, tb_info.GetLineLength(0));
                }
                // Request lines start with "R" and carry the sending port's number, for example "R
                // 01-02 1".
                tb_info.Text += "R " + cat_trx + " " + String.Format("{0}{1}", from_Cat, Environment.NewLine);
            }), System.Windows.Threading.DispatcherPriority.SystemIdle);
        }

        private void tb_info_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every change, including the trims in Cat_Trx and Cat_Cat, scrolls to the newest
            // line.
            tb_info.ScrollToEnd();
        }

        private void Check_Debug_checked(object sender, RoutedEventArgs e)
        {
            // Turning the monitor on clears the log. The box is disabled so it cannot be edited
            // while lines are appended.
            monitor = true;
            tb_info.IsEnabled = false;
            tb_info.Text = "";
        }

        private void Check_Debug_unchecked(object sender, RoutedEventArgs e)
        {
            monitor = false;
            tb_info.IsEnabled = true;
        }

        private void CheckBox_Hex_Checked(object sender, RoutedEventArgs e)
        {
            // Takes effect from the next block a handler reads; lines already shown keep their
            // format.
            hexvalue = true;
        }

        private void check_hex_Unchecked(object sender, RoutedEventArgs e)
        {
            hexvalue = false;
        }
    }
}
