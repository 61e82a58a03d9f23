/*
 * Connects a WPF window to an ELM327 OBD driver: the constructor fills the port list, subscribes
 * to the driver's events and starts a polling timer. Driver events update the status, RPM,
 * temperature and protocol labels, and they append to a text log. The buttons pass the chosen
 * port, or a connect, disconnect, read or erase request, straight to the driver.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EldaTo.Hardware.Drivers;
using System.IO.Ports;

namespace WelraZo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The window owns this single driver instance for its whole lifetime, and every handler
        /// below reads its state and properties.
        /// </summary>
        ObdDriverELM327 drv = new ObdDriverELM327();

        System.Windows.Forms.Timer tFreq = new System.Windows.Forms.Timer();

        System.Windows.Forms.NotifyIcon notifyIcon = null;

        public MainWindow()
        {
            InitializeComponent();

            cbPort.Items.Clear();
            // The first two entries are fixed, so real port names start at index 2: "SET ->"
            // (index 0) means use the typed port, and "AUTO" (index 1) is the default.
            cbPort.Items.Add("SET ->");
            cbPort.Items.Add("AUTO");
            cbPort.SelectedIndex = 1;

            foreach (string s in from x in SerialPort.GetPortNames() orderby x select x)
                cbPort.Items.Add(s);
            // The manual port box is prefilled with the alphabetically first real port, if there
            // is one.
            if (cbPort.Items.Count > 2) tbPort.Text = cbPort.Items.GetItemAt(2) as string;

            drv.DebugLog += new TestEventHandler(drv_DebugLog);
            drv.StatusChanged += new EventHandler(drv_StatusChanged);            
            drv.RpmTmpChanged += new EventHandler(drv_RpmTmpChanged);
            drv.DTCsReaded += new EventHandler(drv_DTCsReaded);

            // Frequency is polled every 200 ms, not pushed by an event.
            tFreq.Interval = 200;
            tFreq.Tick += new EventHandler(tFreq_Tick);
            tFreq.Start();
        }

        private void tFreq_Tick(object sender, EventArgs e)
        {
            // While not connected, the label keeps its last text until a disconnect resets it.
            if (drv.State == ObdDriverELM327.States.Connected) lFreq.Content = "Freq: " + drv.Frequency.ToString();
        }

        private void drv_DTCsReaded(object sender, EventArgs e)
        {
            if (drv.DTCs.Count > 0)
            {
                foreach (var dtc in drv.DTCs) log("DTC: " + dtc);
            }
            else
                log("No DTCs");

            log("Supported: " + drv.DiagSupport);
            log("Status:        " + drv.DiagStatus);

            // Hidden, unlike Collapsed, keeps the indicator's layout space, so the window does not
            // reflow.
            if (drv.MIL) tbMIL.Visibility = Visibility.Visible; else tbMIL.Visibility = Visibility.Hidden;
        }

        void drv_RpmTmpChanged(object sender, EventArgs e)
        {
            lRpm.Content = "Rpm: " + drv.Rpm.ToString(); 
            lTmp.Content = "Tmp: " + drv.Tmp.ToString(); 
        }

        private void log(string message)
        {
            // Each message goes on its own line, and the view scrolls so the newest line is
            // visible.
            tbLog.Text = tbLog.Text + message + "\r\n";
            tbLog.ScrollToEnd();
        }

        void drv_DebugLog(object sender, TestEventArgs e)
        {
            // Driver debug messages reach the log only while the checkbox is ticked.
            if ( cbDebugLog.IsChecked.Value ) log(e.Message);
        }

        void drv_StatusChanged(object sender, EventArgs e)
        {
            lStatus.Content = "Status: " + drv.State.ToString();

            // On disconnect the labels go back to bare captions, so stale readings are not shown.
            if (drv.State == ObdDriverELM327.States.Disconnected)
            {
                lTmp.Content = "Tmp:";
                lRpm.Content = "Rpm:";
                lFreq.Content = "Freq:";
                lProtocolNo.Content = "Protocol #:";
                lProtocol.Content = "Protocol:";
                lSoftware.Content = "Software:";
            }

            if (drv.State == ObdDriverELM327.States.Detected)
            {
                // The software version is shown once the adapter is detected, before a protocol is
                // known.
                lSoftware.Content = "Software: " + drv.Version;
            }

            if (drv.State == ObdDriverELM327.States.Connected)
            {
                lProtocolNo.Content = "Protocol #: " + drv.ProtocolNumber.ToString();
                lProtocol.Content = "Protocol: " + drv.Protocol;
                lProtocol.ToolTip = "Protocol: " + drv.Protocol;            
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // With "SET ->" selected the typed port is used; otherwise the selected item's text,
            // including the literal "AUTO", is passed to Enable.
            if ( cbPort.SelectedIndex == 0 ) 
                drv.Enable(tbPort.Text);
            else
                drv.Enable(cbPort.SelectedItem as string);
        }

        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            drv.Disable();
        }

        private void btnReadDTCs_Click(object sender, RoutedEventArgs e)
        {
            drv.ReadDTCs();
        }

        private void btnEraseDTCs_Click(object sender, RoutedEventArgs e)
        {
            drv.EraseDTCs();
        }

        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            tbLog.Clear();
        }

        private void cbPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The manual port box is editable only while "SET ->" is selected.
            if (cbPort.SelectedIndex == 0) tbPort.IsEnabled = true; else tbPort.IsEnabled = false;
        }
    }
}
