/*
 * Drives a serial port for a caller that receives incoming bytes through a callback.
 * COMPort_init_t carries the settings; Open turns them into System.IO.Ports values through the Set
 * helpers, opens the port, subscribes to DataReceived and starts one background receive thread.
 * That thread sleeps in Wait while no bytes are pending, and the DataReceived handler wakes it
 * with Interrupt. It then calls ReadBytes, which blocks until an asynchronous read has handed a
 * copy of the bytes to the callback. The uartRxThread_iswaiting flag tells the handler and Close
 * when an Interrupt is needed. Close clears serialport and uartRxThread, and the receive loop ends
 * once either no longer matches.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace utilities_csharp.COMPort
{
	/// <summary>
	/// Settings that Open reads. The defaults are 115200 baud, eight data bits and one stop bit;
	/// parity and flowcontrol start as the zero value of their enums.
	/// </summary>
	public class COMPort_init_t
	{
		public UInt32 baudrate = 115200;
		public COMPort_Interface_DataBits dataBits = COMPort_Interface_DataBits.Eight;
        public COMPort_Interface_Parity parity;
        public COMPort_Interface_StopBits stopBits = COMPort_Interface_StopBits.One;
        public COMPort_Interface_FlowControl flowcontrol;

		public COMPort_init_t()
		{
		}

		public COMPort_init_t(UInt32 br, COMPort_Interface_DataBits db, COMPort_Interface_Parity  p, COMPort_Interface_StopBits sb, COMPort_Interface_FlowControl fc)
		{
			baudrate = br;
			dataBits = db;
			parity = p;
			stopBits = sb;
			flowcontrol = fc;
		}
	}

	class COMPort_Serial: COMPort_Interface_t
    {
		/// <summary>
		/// These translated settings are set by the Set helpers in Open and then passed to the
		/// SerialPort constructor.
		/// </summary>
		private int databit = 8;
		private System.IO.Ports.StopBits stopbit = System.IO.Ports.StopBits.One;
		private int baudrate = 115200;
		private System.IO.Ports.Parity parity;
		private System.IO.Ports.Handshake handshake;
		private SerialPort? serialport = null;
		/// <summary>
		/// True while the receive thread is in Wait, or about to sleep there. Whoever calls
		/// Interrupt clears it first.
		/// </summary>
		private bool uartRxThread_iswaiting = false;
		private Thread uartRxThread;
		private Func<byte[], bool> processRxBytesfunc;
        /// <summary>
        /// Pause in milliseconds after an Interrupt wakes Wait; 0 means no pause.
        /// </summary>
        private int wait_after_sleep_ms;

        /// <summary>
        /// Any value passes. A value above int.MaxValue wraps to a negative int in this unchecked
        /// cast.
        /// </summary>
        private COMPort_Interface_Errors SetBaudrate(UInt32 br)
		{
			baudrate = (int)br;
			return COMPort_Interface_Errors.OK;
		}

		/// <summary>
		/// Each Set helper follows the same pattern: a value it does not know stores the fallback
		/// and returns Error, which makes Open stop with a status text.
		/// </summary>
		private COMPort_Interface_Errors SetDatabit(COMPort_Interface_DataBits value)
		{
			switch (value)
			{
				case COMPort_Interface_DataBits.Seven:
					databit = 7;
					break;

				case COMPort_Interface_DataBits.Eight:
					databit = 8;
					break;

				default:
					databit = 8;
					return COMPort_Interface_Errors.Error;
			}
			return COMPort_Interface_Errors.OK;
		}

		private COMPort_Interface_Errors SetStopbit(COMPort_Interface_StopBits value)
		{
			switch (value)
			{
				case COMPort_Interface_StopBits.None:
					stopbit = System.IO.Ports.StopBits.None;
					break;

				case COMPort_Interface_StopBits.One:
					stopbit = System.IO.Ports.StopBits.One;
					break;

				case COMPort_Interface_StopBits.Two:
					stopbit = System.IO.Ports.StopBits.Two;
					break;

				case COMPort_Interface_StopBits.OnePointFive:
					stopbit = System.IO.Ports.StopBits.OnePointFive;
					break;

				default:
					stopbit = System.IO.Ports.StopBits.One;
					return COMPort_Interface_Errors.Error;
			}
			return COMPort_Interface_Errors.OK;
		}

		private COMPort_Interface_Errors SetParity(COMPort_Interface_Parity value)
		{
			switch (value)
			{
				case COMPort_Interface_Parity.Odd:
					parity = System.IO.Ports.Parity.Odd;
					break;

				case COMPort_Interface_Parity.Even:
					parity = System.IO.Ports.Parity.Even;
					break;

				case COMPort_Interface_Parity.None:
					parity = System.IO.Ports.Parity.None;
					break;

				default:
					parity = System.IO.Ports.Parity.None;
					return COMPort_Interface_Errors.Error;
			}
			return COMPort_Interface_Errors.OK;
		}	

		private COMPort_Interface_Errors SetFlowControl(COMPort_Interface_FlowControl value)
		{
			switch(value)
			{
				case COMPort_Interface_FlowControl.None:
					handshake = Handshake.None;
					break;

				case COMPort_Interface_FlowControl.RTS_CTS:
					handshake = Handshake.RequestToSend;
					break;

				default:
					handshake = Handshake.None;
					return COMPort_Interface_Errors.Error;
			}
			return COMPort_Interface_Errors.OK;
		}

		public List<string> GetComPorts()
		{
			// Distinct drops repeated port names and keeps them in the order first seen.
			return SerialPort.GetPortNames().Distinct().ToList();
		}

		/// <summary>
		/// The settings are checked in a fixed order, and the first one that fails returns before
		/// any port is touched. On success status is empty.
		/// </summary>
		public COMPort_Interface_Errors Open(COMPort_init_t init, string selectedComPort, Func<byte[], bool> processRxBytesfunc, int wait_after_sleep_ms, out string status)
		{
			if (SetBaudrate(init.baudrate) != COMPort_Interface_Errors.OK)
            {
				status = "Baud rate not ok";
				return COMPort_Interface_Errors.Error;
			}
			if (SetDatabit(init.dataBits) != COMPort_Interface_Errors.OK)
			{
				status = "Data bits not ok";
				return COMPort_Interface_Errors.Error;
			}
			if (SetStopbit(init.stopBits) != COMPort_Interface_Errors.OK)
			{
                status = "Stop bits not ok";
                return COMPort_Interface_Errors.Error;
			}
			if (SetParity(init.parity) != COMPort_Interface_Errors.OK)
			{
                status = "Parity not ok";
                return COMPort_Interface_Errors.Error;
			}
			if (SetFlowControl(init.flowcontrol) != COMPort_Interface_Errors.OK)
			{
                status = "Flow control not ok";
                return COMPort_Interface_Errors.Error;
			}
			// Reopening closes the old port first. This also releases its receive thread, because
			// Close clears uartRxThread.
			if ((serialport != null) && (serialport.IsOpen))
            {
				Close();
            }
			serialport = new SerialPort(selectedComPort, baudrate, parity, databit, stopbit);
			// Bytes with a parity error are replaced by 0.
			serialport.ParityReplace = 0;
			serialport.ReadTimeout = 1000;
			serialport.Handshake = handshake;
			//
			try
			{
				serialport.Open();
			}
			catch
            {
				// Close clears serialport and the callback, so IsOpen reports false after a failed
				// open.
				Close();
				status = "Open COM port failed";
				return COMPort_Interface_Errors.Error;
			}
			if (serialport.IsOpen)
            {
				this.wait_after_sleep_ms = wait_after_sleep_ms;
				//
				this.processRxBytesfunc = processRxBytesfunc;
				// This handler is what wakes the receive thread while it sleeps in Wait.
				serialport.DataReceived += Event_DataReceivedHandler_serialport;
				//
				uartRxThread = new Thread(doSerialRx);
				// A background thread does not keep the process alive after the window closes.
				uartRxThread.IsBackground = true;
				uartRxThread.Name = "UART Receive Thread";
				uartRxThread.Priority = ThreadPriority.Highest;
				uartRxThread.Start();
			}
			status = string.Empty;
			if (!serialport.IsOpen)
			{
				return COMPort_Interface_Errors.Error;
			}
			return COMPort_Interface_Errors.OK;
		}
		public COMPort_Interface_Errors RX_Flush()
		{
			if (!IsOpen())
            {
				return COMPort_Interface_Errors.COM_is_Closed;
			}
			serialport.ReadExisting();
			return COMPort_Interface_Errors.OK;
		}
		public COMPort_Interface_Errors TX_Flush()
		{
			if (!IsOpen())
			{
				return COMPort_Interface_Errors.COM_is_Closed;
			}
			serialport.DiscardOutBuffer();
			return COMPort_Interface_Errors.OK;
		}
		/// <summary>
		/// BeginWrite only starts the write, so sent equals length as soon as it is queued. Errors
		/// raised later in EndWrite are dropped inside the callback. Error with sent 0 comes only
		/// from a failure to start the write, for example a length larger than toSend.
		/// </summary>
		public COMPort_Interface_Errors WriteBytes(byte[] toSend, int length, out int sent)
		{
			if (!IsOpen())
			{
				sent = 0;
				return COMPort_Interface_Errors.COM_is_Closed;
			}
			try
			{
				serialport.BaseStream.BeginWrite(toSend, 0, length, new AsyncCallback(ar =>
				{
					try
					{
						serialport.BaseStream.EndWrite(ar);
					}
					catch (Exception)
					{
                        // ignored
                    }
				}), null);
				sent = length;
				return COMPort_Interface_Errors.OK;
			}
			catch
			{
                sent = 0;
                return COMPort_Interface_Errors.Error;
			}
		}
		/// <summary>
		/// A single call takes at most 1024 bytes. For example, 10 pending bytes reach the callback
		/// as a new 10-byte array that the callback may keep. The callback's bool result is not
		/// used.
		/// </summary>
		private void ReadBytes()
		{
			// The receive thread waits until the callback has handed on the bytes, so reads
			// never overlap and reach the callback in order.
			var done = new ManualResetEventSlim();
			var buffer = new byte[1024];
			serialport.BaseStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ar =>
			{
				try
				{
					int numberOfBytes = serialport.BaseStream.EndRead(ar);
					if (numberOfBytes > 0)
					{
						var dataRead = new byte[numberOfBytes];
						Buffer.BlockCopy(buffer, 0, dataRead, 0, numberOfBytes);
						processRxBytesfunc(dataRead);
					}
				}
				catch (Exception)
				{
                    // ignored: Close ends the pending read, and serialport is then null or closed
                }
				finally
				{
					done.Set();
				}
			}), null);
			done.Wait();
		}
		private int GetBytesToRead()
        {
			// This throws if Close has cleared serialport; the exception is caught by the loop in
			// doSerialRx.
			return serialport.BytesToRead;
        }

		/// <summary>
		/// Any exception is reported as closed, so callers need only this bool.
		/// </summary>
		public bool IsOpen()
		{
			try
			{
				if (serialport != null)
				{
					return serialport.IsOpen;
				}
				else
				{
					return false;
				}
			}
            catch(NullReferenceException)
            {
				return false;
            }
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Setting serialport to null makes IsOpen return false, which ends the receive thread's
		/// loop; a receive thread asleep in Wait is woken for it.
		/// </summary>
		public COMPort_Interface_Errors Close()
		{
			// The callback is cleared first, so a read that completes during Close does not
			// deliver bytes.
			processRxBytesfunc = null;
			if (serialport != null)
            {
				serialport.DataReceived -= Event_DataReceivedHandler_serialport;
				serialport.Close();
				serialport = null;
			}
			// An Interrupt is sent only when the thread has said it is waiting.
			if (uartRxThread_iswaiting && uartRxThread != null)
			{
				uartRxThread.Interrupt();
			}
			uartRxThread_iswaiting = false;
			if (uartRxThread != null)
            {
				// Dropping the reference makes the old thread see uartRxThread !=
				// Thread.CurrentThread and leave its loop.
				uartRxThread = null;
			}
			return COMPort_Interface_Errors.OK;
		}

        public COMPort_Interface_Errors SetDTR(bool DTR_on)
		{
			if (!IsOpen())
			{
				return COMPort_Interface_Errors.COM_is_Closed;
			}
			serialport.DtrEnable = DTR_on;
			return COMPort_Interface_Errors.OK;
		}

		public COMPort_Interface_Errors SetRTS(bool RTS_on)
		{
			if (!IsOpen())
			{
				return COMPort_Interface_Errors.COM_is_Closed;
			}
			serialport.RtsEnable = RTS_on;
			return COMPort_Interface_Errors.OK;
		}

		/// <summary>
		/// This port type has no CBUS pins, so the method always returns Error with a status text.
		/// </summary>
		public COMPort_Interface_Errors SetCBUSBitBangoutput(string[] CBUS_level, out string status)
        {
            status = "Method not implemented.\r\n";
			return COMPort_Interface_Errors.Error;
        }

		/// <summary>
		/// Runs on SerialPort's event thread. Clearing the flag before Interrupt means events that
		/// arrive in a burst wake the thread only once.
		/// </summary>
		private void Event_DataReceivedHandler_serialport(object sender, SerialDataReceivedEventArgs e)
		{
			if (uartRxThread_iswaiting && uartRxThread != null)
			{
				uartRxThread_iswaiting = false;
				uartRxThread.Interrupt();
			}
		}

		/// <summary>
		/// Sleeps until an Interrupt arrives. If bytes are already pending, it returns at once
		/// without sleeping.
		/// </summary>
		private void Wait()
		{
			try
			{
				uartRxThread_iswaiting = true;
				// Bytes that arrived before the flag was set raised no Interrupt, so they are looked
				// for again before sleeping.
				if (GetBytesToRead() == 0)
				{
					Thread.Sleep(Timeout.Infinite);
				}
				uartRxThread_iswaiting = false;
			}
			catch (ThreadInterruptedException)
			{
				// A thread that Close has let go of leaves the flag alone: it may already be the
				// flag of the thread that a later Open started.
				if (uartRxThread == Thread.CurrentThread)
				{
					uartRxThread_iswaiting = false;
				}
                if (wait_after_sleep_ms!=0)
                {
                    // Delays the next look at the port by wait_after_sleep_ms after each wake.
                    Thread.Sleep(wait_after_sleep_ms);
                }
			}
		}

	    /// <summary>
	    /// Body of the receive thread. It polls every 100 ms until the port is open, then
	    /// alternates between Wait and ReadBytes. Every exception is caught, so a port that closes
	    /// mid-read brings control back to the check at the top of the loop, which ends the thread.
	    /// </summary>
	    private void doSerialRx()
	    {
		    //Identify if the COM port is open (every 100ms)
		    while (!IsOpen())
		    {
			    Thread.Sleep(100);
		    }
		    //Process the Rx data here
		    while (true)
		    {
			    // A thread that Close or a later Open has let go of ends too, even when the next
			    // port is already open.
			    if (!IsOpen() || (uartRxThread != Thread.CurrentThread))
			    {
				    break;
			    }
			    try
			    {
				    if (GetBytesToRead() == 0)
				    {
					    Wait();
					    // Woken by Close, or by bytes that an earlier read already took, the
					    // thread looks at the port again before reading.
					    continue;
				    }
				    ReadBytes();
			    }
			    catch (ThreadAbortException)
			    {
			    }
			    catch (Exception)
			    {
			    }
		    }
	    }
    }
}
