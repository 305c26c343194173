/*
 * Uploads a firmware file to a device over a serial port as YMODEM-style 1024-byte blocks with a
 * CRC-16. StartUpdate_Clicked opens the port, loads the file and wakes a background sender thread.
 * The volatile currentstate is shared by every thread. TXthreadfunc writes a frame in each Send
 * state after switching to the matching Resp state. processRxBytesfunc, fed with received bytes,
 * turns ACK, NAK or cancel replies into the next Send state. Two one-shot timers end a silent
 * session, and finishtx resets to Aborted, closes the port and restores the controls on the UI
 * thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using utilities_csharp.COMPort;
using utilities_csharp.LOG;

namespace Daphnis_I_Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Variables

        /// <summary>
        /// Read and written by the UI thread, the sender thread, the receive callback and timer
        /// callbacks. Starting in Aborted keeps the sender thread asleep until an update begins.
        /// </summary>
        private volatile ymodemstate currentstate = ymodemstate.Aborted;
        private byte[] firmware = new byte[1];
        private string? firmwarepath;
        /// <summary>
        /// First reply limit: started when the port opens and stopped by the first byte received;
        /// if it fires, the session ends.
        /// </summary>
        private System.Timers.Timer waittimeouttimer = new System.Timers.Timer(5000);
        /// <summary>
        /// Restarted after every frame or EOT is written and stopped by a recognised ACK or NAK; if
        /// it fires, the transfer ends as failed.
        /// </summary>
        private System.Timers.Timer timeouttimer = new System.Timers.Timer(5000);
        private text_log_t log;
        /// <summary>
        /// Bytes already acknowledged, which is also the file offset of the next data block; a NAK
        /// leaves it unchanged, so the same bytes are resent.
        /// </summary>
        private int sentfirmwarebyteslength;
        /// <summary>
        /// The one frame reused for every block: the sender thread fills it and the receive
        /// callback advances its block number.
        /// </summary>
        private ymodemchunk chunk;
        /// <summary>
        /// Set when the block being built holds the end of the file, so its ACK leads to EOT
        /// instead of another data block.
        /// </summary>
        private bool lastdatablock;

        private Thread TXthread;

        private Color errorcolor = Color.FromArgb(255, 255, 0, 0);
        private Color successcolor = Color.FromArgb(255, 0, 255, 0);

        private const byte X_STX = 0x02;//1024 byte data block
        private const byte X_ACK = 0x06;//acknowledge
        private const byte X_NAK = 0x15;//not acknowledge
        private const byte X_EOT = 0x04;//EOT character
        private const UInt16 CRC_POLY = 0x1021;

        /// <summary>
        /// A chosen .sfb file must begin with these three ASCII bytes or ChooseFirmware_Clicked
        /// rejects it.
        /// </summary>
        private byte[] firmheader = { Convert.ToByte('S'), Convert.ToByte('F'), Convert.ToByte('U') };

        COMPort_Interface_t COMPort_Interface;

        #endregion Variables

        #region Data structures, Enumerations
        /// <summary>
        /// Field order matches the wire order in sendchunk, with block_neg = 0xFF - block and the
        /// CRC sent high byte first.
        /// </summary>
        private struct ymodemchunk
        {
            public byte start;
            public byte block;
            public byte block_neg;
            public byte[] payload;
            public UInt16 crc;
        }

        /// <summary>
        /// Each Send state belongs to the sender thread; each Resp state is left only through the
        /// receive callback or a timeout. A full session runs WaitForReceiveReady, block 0, data
        /// blocks, EOT, then the null block.
        /// </summary>
        private enum ymodemstate
        {
            WaitForReceiveReady,
            SendBlock0,
            Block0Resp,
            SendData,
            DataResp,
            SendEOT,
            EOTResp,
            SendNullBlock,
            NullBlockResp,
            Aborted
        }
        #endregion Data Structures

        public MainWindow()
        {
            InitializeComponent();

            COMPort_Interface = new COMPort_Serial();

            UpdateComPorts();

            text_log_init_t text_log_init = new text_log_init_t();
            text_log_init.DEFAULT_COLOR = Color.White;
            log = new text_log_t(LogRichTextBox, text_log_init);

            log.LOG("Daphnis-I Updater Started");

            // The thread starts while currentstate is Aborted, so it sleeps until
            // StartUpdate_Clicked interrupts it; IsBackground lets the process exit despite its
            // endless loop.
            TXthread = new Thread(TXthreadfunc);
            TXthread.IsBackground = true;
            TXthread.Name = "UART Send Thread";
            TXthread.Start();

            // AutoReset false makes each Start fire at most once. Elapsed runs on a thread-pool
            // thread, which is why finishtx goes through Dispatcher.
            waittimeouttimer.Elapsed += waittimeouttimerelapsed;
            waittimeouttimer.AutoReset = false;

            timeouttimer.Elapsed += timeouttimerelapsed;
            timeouttimer.AutoReset = false;

            chunk.start = X_STX;
            chunk.payload = new byte[1024];
        }

        private void UpdateComPorts()
        {
            ComPortComboBox.Items.Clear();
            COMPort_Interface.GetComPorts().ForEach(port => ComPortComboBox.Items.Add(port));
        }

        private void RefreshComPorts_Clicked(object sender, RoutedEventArgs e)
        {
            UpdateComPorts();
            StartUpdateButtonCheck();
        }

        private void ChooseFirmware_Clicked(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "sfb file (.sfb)|*.sfb";
            openFileDialog.FilterIndex = 1;

            if (openFileDialog.ShowDialog() == true)
            {
                // Only the first three bytes are compared with firmheader; a shorter or unreadable
                // file is rejected and any stored path cleared.
                byte[] readheader = new byte[3];
                try
                {
                    using (FileStream fs = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read))
                    {
                        int bytesread = fs.Read(readheader, 0, readheader.Length);
                        fs.Close();

                        if ((bytesread != readheader.Length) || (!firmheader.SequenceEqual(readheader)))
                        {
                            log.LOG("File chosen is not a valid firmware file", errorcolor);
                            invalidfileselected();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LOG(ex.Message, errorcolor);
                    invalidfileselected();
                    return;
                }

                // Only the path is kept; StartUpdate_Clicked reads the file again, so later
                // changes to it are what gets sent.
                firmwarepath = openFileDialog.FileName;

                FirmwareButton.Content = Path.GetFileName(firmwarepath);
            }
            else
            {
                invalidfileselected();
            }
            StartUpdateButtonCheck();
        }

        private void invalidfileselected()
        {
            firmwarepath = null;
            FirmwareButton.Content = "Choose Firmware File";
        }

        private void StartUpdate_Clicked(object sender, RoutedEventArgs e)
        {
            // The file may have been moved or deleted since it was chosen, so existence is checked
            // again here.
            if (string.IsNullOrEmpty(firmwarepath) || (!File.Exists(firmwarepath)))
            {
                log.LOG("Firmware Path is no longer valid", errorcolor);
                return;
            }
            COMPort_init_t init = new COMPort_init_t();
            try
            {
                // From here on received bytes go to processRxBytesfunc. A null selection makes
                // ToString throw inside the try and is reported as a failed connection.
                if (COMPort_Interface.Open(init, ComPortComboBox.SelectedValue.ToString(), processRxBytesfunc, 2, out String status) == COMPort_Interface_Errors.OK)
                {
                    log.LOG("Opened Com Port: " + ComPortComboBox.SelectedValue?.ToString());
                }
                else
                {
                    log.LOG("Connection failed: " + status, errorcolor);
                    return;
                }
            }
            catch (Exception)
            {
                log.LOG("Com Port Connection Failed", errorcolor);
                return;
            }

            firmware = File.ReadAllBytes(firmwarepath);
            log.LOG("Firmware size " + firmware.Length + " Bytes");

            // Reset before the sender thread wakes, so it never uses values from an earlier
            // session.
            currentstate = ymodemstate.WaitForReceiveReady;
            sentfirmwarebyteslength = 0;
            lastdatablock = false;

            ComPortComboBox.IsEnabled = false;
            ComPortRefreshButton.IsEnabled = false;
            FirmwareButton.IsEnabled = false;
            BootloaderCheckBox.IsEnabled = false;
            StartButton.IsEnabled = false;
            FirmwareProgressBar.IsEnabled = true;

            // Interrupt ends the sender thread's infinite sleep; it then loops in
            // WaitForReceiveReady until the reply or waittimeouttimer changes the state.
            waittimeouttimer.Start();
            TXthread.Interrupt();
        }

        /// <summary>
        /// Each reply must arrive as one array of the expected length, for example ACK and 'C'
        /// together after block 0. Anything else leaves the state unchanged, so timeouttimer ends
        /// the session. Returns true in every case.
        /// </summary>
        private bool processRxBytesfunc(byte[] bytearray)
        {
            if ((bytearray.Length == 2) && (bytearray[0] == 0x18) && (bytearray[1] == 0x18))//two CAN characters
            {
                timeouttimer.Stop();
                log.LOG("Update Aborted by the receiver", errorcolor);
                currentstate = ymodemstate.Aborted;
                finishtx();
                return true;
            }

            switch (currentstate)
            {
                case ymodemstate.WaitForReceiveReady:
                    // Any first byte other than 'C' ends the session at once instead of waiting
                    // for the timeout.
                    if (bytearray[0] == 'C')
                    {
                        waittimeouttimer.Stop();
                        log.LOG("Firmware Update Started");
                        currentstate = ymodemstate.SendBlock0;
                    }
                    else
                    {
                        waittimeouttimer.Stop();
                        log.LOG("Either the Com Port used isnt for Daphnis-I or Daphnis-I isnt in Bootloader Mode", errorcolor);
                        finishtx();
                    }

                    break;

                case ymodemstate.Block0Resp:
                    if ((bytearray.Length == 2) && (bytearray[0] == X_ACK) && (bytearray[1] == 'C'))
                    {
                        timeouttimer.Stop();
                        // Block 0 was number 0, so the first data block is 1; the byte wraps from
                        // 255 to 0 on long files.
                        chunk.block++;
                        currentstate = ymodemstate.SendData;
                    }
                    else if ((bytearray.Length == 1) && (bytearray[0] == X_NAK))
                    {
                        timeouttimer.Stop();
                        currentstate = ymodemstate.SendBlock0;
                    }
                    break;

                case ymodemstate.DataResp:
                    if ((bytearray.Length == 1) && (bytearray[0] == X_ACK))
                    {
                        timeouttimer.Stop();
                        if (lastdatablock)
                        {
                            // The last block is never added to sentfirmwarebyteslength, so the bar
                            // is set to 1 directly.
                            currentstate = ymodemstate.SendEOT;
                            Dispatcher.Invoke(() => { FirmwareProgressBar.Value = 1; });
                        }
                        else
                        {
                            chunk.block++;
                            // Example with a 2500-byte file: after blocks 1 and 2 this is 2048 and
                            // the bar shows 2048 / 2500 = 0.8192; block 3 carries the remaining
                            // 452 bytes.
                            sentfirmwarebyteslength += chunk.payload.Length;
                            Dispatcher.Invoke(() => { FirmwareProgressBar.Value = (float)sentfirmwarebyteslength / firmware.Length; });
                            currentstate = ymodemstate.SendData;
                        }
                    }
                    else if ((bytearray.Length == 1) && (bytearray[0] == X_NAK))
                    {
                        timeouttimer.Stop();
                        // Neither block nor sentfirmwarebyteslength moved, so the sender thread
                        // rebuilds the same block.
                        currentstate = ymodemstate.SendData;
                    }
                    break;

                case ymodemstate.EOTResp:
                    if ((bytearray.Length == 1) && (bytearray[0] == X_ACK))
                    {
                        timeouttimer.Stop();
                        currentstate = ymodemstate.SendNullBlock;
                    }
                    else if ((bytearray.Length == 1) && (bytearray[0] == X_NAK))
                    {
                        timeouttimer.Stop();
                        currentstate = ymodemstate.SendEOT;
                    }
                    break;

                case ymodemstate.NullBlockResp:
                    if ((bytearray.Length == 1) && (bytearray[0] == X_ACK))
                    {
                        timeouttimer.Stop();
                        log.LOG("Firmware Update finished successfully", successcolor);
                        finishtx();
                    }
                    else if ((bytearray.Length == 1) && (bytearray[0] == X_NAK))
                    {
                        timeouttimer.Stop();
                        currentstate = ymodemstate.SendNullBlock;
                    }
                    break;
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// In each Send state the state moves to its Resp state before writing, so a reply arriving
        /// during the write is matched correctly. In Resp states, WaitForReceiveReady and default
        /// the loop does nothing and runs again at once.
        /// </summary>
        private void TXthreadfunc()
        {
            while (true)
            {
                switch (currentstate)
                {
                    case ymodemstate.SendBlock0:
                        {
                            currentstate = ymodemstate.Block0Resp;

                            chunk.block = 0;
                            chunk.block_neg = 0xFF;

                            Array.Fill(chunk.payload, (byte)0);

                            // Layout: ASCII file name, one zero byte, decimal size, zeros to the
                            // end. Example: app.sfb of 2500 bytes gives name in bytes 0-6, zero at
                            // 7, "2500" in 8-11. If name and size together exceed 1023 bytes,
                            // CopyTo throws.
                            byte[] filenamebytes = Encoding.ASCII.GetBytes(Path.GetFileName(firmwarepath)); //payload[0:len_of_filename] = filename
                            filenamebytes.CopyTo(chunk.payload, 0);
                            Encoding.ASCII.GetBytes(firmware.Length.ToString()).CopyTo(chunk.payload, filenamebytes.Length + 1); //payload[len_of_filename+1:len_of_filename+1+len_of_file_size] = file_size

                            chunk.crc = Crc16Ccitt(chunk.payload);

                            sendchunk();
                        }
                        break;

                    case ymodemstate.Block0Resp:
                        break;

                    case ymodemstate.SendData:
                        {
                            currentstate = ymodemstate.DataResp;

                            chunk.block_neg = (byte)(0xFF - chunk.block);

                            int len_left = firmware.Length - sentfirmwarebyteslength; //this is the size left to send
                            // When exactly 1024 bytes remain, the else branch copies them all,
                            // pads nothing and still marks the block as last.
                            if (len_left > chunk.payload.Length)
                            {
                                //if size left to send is higher than payload size, then copy payload's size from firmware starting at sentfirmwarebyteslen position
                                Array.Copy(firmware, sentfirmwarebyteslength, chunk.payload, 0, chunk.payload.Length);
                            }
                            else
                            {
                                //if size left to send is less than payload size, then copy only that many bytes
                                Array.Copy(firmware, sentfirmwarebyteslength, chunk.payload, 0, len_left);
                                Array.Fill(chunk.payload, (byte)0xFF, len_left, chunk.payload.Length - len_left); //padding each unused location with 0xFF
                                // Set when the block is built, so a NAK resend of the final block
                                // keeps it set.
                                lastdatablock = true;
                            }

                            chunk.crc = Crc16Ccitt(chunk.payload);

                            sendchunk();
                        }
                        break;

                    case ymodemstate.DataResp:
                        break;

                    case ymodemstate.SendEOT:
                        {
                            currentstate = ymodemstate.EOTResp;

                            //write a byte EOT
                            byte[] eottosend = { X_EOT };
                            // EOT is a single byte with no frame or CRC; timeouttimer covers its
                            // reply as sendchunk does for blocks.
                            COMPort_Interface.WriteBytes(eottosend, eottosend.Length, out int eotbyteswritten);

                            timeouttimer.Start();
                        }
                        break;

                    case ymodemstate.EOTResp:
                        break;

                    case ymodemstate.SendNullBlock:
                        {
                            currentstate = ymodemstate.NullBlockResp;

                            // An all-zero block numbered 0 after EOT closes the session.
                            chunk.block = 0;
                            chunk.block_neg = 0xFF;

                            Array.Fill(chunk.payload, (byte)0);

                            chunk.crc = Crc16Ccitt(chunk.payload);

                            sendchunk();
                        }
                        break;

                    case ymodemstate.NullBlockResp:
                        break;

                    // Interrupt throws ThreadInterruptedException out of the sleep; the loop then
                    // reads the new state.
                    case ymodemstate.Aborted://wait till firmware update is not aborted
                        {
                            try
                            {
                                //upon interrupt exit sleep mode
                                Thread.Sleep(Timeout.Infinite);
                            }
                            catch (ThreadInterruptedException)
                            {
                                //suppress interrupt exception
                            }
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Takes locally stored packets chunk and sends it to target device
        /// </summary>
        private void sendchunk()
        {
            // 1029 bytes: start, block, block_neg, 1024 payload bytes and two CRC bytes.
            byte[] tosend = new byte[1029];
            tosend[0] = chunk.start;
            tosend[1] = chunk.block;
            tosend[2] = chunk.block_neg;
            chunk.payload.CopyTo(tosend, 3);
            tosend[tosend.Length - 2] = (byte)(chunk.crc >> 8);
            tosend[tosend.Length - 1] = (byte)(chunk.crc & 0x00FF);

            //write a chunk
            COMPort_Interface.WriteBytes(tosend, tosend.Length, out int bytessent);

            //start timeout
            timeouttimer.Start();
        }

        /// <summary>
        /// MSB-first CRC-16 with polynomial CRC_POLY, start value 0 and no final XOR, computed over
        /// the payload only, not the three header bytes. The 256-entry table is rebuilt on every
        /// call.
        /// </summary>
        private UInt16 Crc16Ccitt(byte[] bytes)
        {
            UInt16[] workertable = new UInt16[256];
            UInt16 workerdata, workertemp;
            UInt16 crc = 0;

            for (int i = 0; i < workertable.Length; i++)
            {
                workerdata = 0;
                workertemp = (UInt16)(((i) << 8));

                for (int bit = 0; bit < 8; bit++)
                {
                    if (((workerdata ^ workertemp) & (0x8000)) != 0)
                    {
                        workerdata = (UInt16)(((workerdata << 1) ^ CRC_POLY));
                    }
                    else
                    {
                        workerdata <<= 1;
                    }
                    workertemp <<= 1;
                }
                workertable[i] = workerdata;
            }

            for (int outer = 0; outer < bytes.Length; outer++)
            {
                // The high byte of crc XOR the next data byte (always 0-255) picks a table entry,
                // which is XORed into crc shifted left by 8; the cast drops bits above 16. Empty
                // input returns 0.
                crc = (UInt16)((((crc) << 8) ^ workertable[((crc >> 8) ^ (0x00FF & (bytes[outer])))]));
            }

            return crc;
        }

        /// <summary>
        /// Start is enabled only with a selected port, an existing chosen file and the bootloader
        /// box ticked; any failed check leaves it disabled.
        /// </summary>
        private void StartUpdateButtonCheck()
        {
            StartButton.IsEnabled = false;
            if (ComPortComboBox.SelectedValue == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(firmwarepath) || (!File.Exists(firmwarepath)))
            {
                return;
            }

            if (!BootloaderCheckBox.IsChecked.Value)
            {
                return;
            }

            StartButton.IsEnabled = true;
        }

        private void ComPortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StartUpdateButtonCheck();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            StartUpdateButtonCheck();
        }

        private void waittimeouttimerelapsed(object? source, ElapsedEventArgs e)
        {
            log.LOG("Either the Com Port used isnt for Daphnis-I or Daphnis-I isnt in Bootloader Mode", errorcolor);
            finishtx();
        }

        private void timeouttimerelapsed(object? source, ElapsedEventArgs e)
        {
            log.LOG("Daphnis-I took too long to respond", errorcolor);
            log.LOG("Firmware Update finished failed", errorcolor);
            finishtx();
        }

        /// <summary>
        /// Setting Aborted first keeps the sender thread from starting another frame.
        /// Dispatcher.Invoke blocks the calling thread until the UI work is done.
        /// </summary>
        private void finishtx()
        {
            currentstate = ymodemstate.Aborted;

            Dispatcher.Invoke(() =>
            {
                if (COMPort_Interface.Close() == COMPort_Interface_Errors.OK)
                {
                    log.LOG("Closed Com Port: " + ComPortComboBox.SelectedValue?.ToString());
                }
                else
                {
                    log.LOG("Couldn't close Com Port", errorcolor);
                    // On a failed close the controls stay disabled.
                    return;
                }

                ComPortComboBox.IsEnabled = true;
                ComPortRefreshButton.IsEnabled = true;
                FirmwareButton.IsEnabled = true;
                BootloaderCheckBox.IsEnabled = true;
                StartButton.IsEnabled = true;

                FirmwareProgressBar.Value = 0;
                FirmwareProgressBar.IsEnabled = false;
            });
        }
    }
}
