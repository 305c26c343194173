/*
 * Defines the serial port contract used by the updater, implemented there by COMPort_Serial: list
 * ports, open one with a receive callback, write, flush, drive control lines and close. Most
 * operations report a COMPort_Interface_Errors value, with OK meaning success.
 */
using System;
using System.Collections.Generic;

namespace utilities_csharp.COMPort
{
    public enum COMPort_Interface_Errors
    {
        OK,
        Error,
        COM_is_Closed
    };

    public enum COMPort_Interface_DataBits
    {
        Seven, Eight
    }

    public enum COMPort_Interface_FlowControl
    {
        None, RTS_CTS
    }

    public enum COMPort_Interface_Parity
    {
        None, Even, Odd
    }

    public enum COMPort_Interface_StopBits
    {
        None, One, Two, OnePointFive
    }

    public interface COMPort_Interface_t
    {
        System.Collections.Generic.List<string> GetComPorts();

        /// <summary>
        /// Received bytes are passed to processRxBytesfunc as arrays; status carries a message when
        /// opening fails.
        /// </summary>
        COMPort_Interface_Errors Open(COMPort_init_t init, string selectedComPort, Func<Byte[], bool> processRxBytesfunc, int wait_after_sleep_ms, out String status);

        COMPort_Interface_Errors RX_Flush();

        COMPort_Interface_Errors TX_Flush();

        COMPort_Interface_Errors WriteBytes(byte[] toSend, int length, out int sent);

        Boolean IsOpen();

        COMPort_Interface_Errors Close();

        COMPort_Interface_Errors SetDTR(bool DTR_on);

        COMPort_Interface_Errors SetRTS(bool RTS_on);

        COMPort_Interface_Errors SetCBUSBitBangoutput(string[] CBUS_level, out String status);
    }
}
