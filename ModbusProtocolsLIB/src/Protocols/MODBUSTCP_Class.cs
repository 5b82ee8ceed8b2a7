using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Net;
using System.Net.Sockets;

namespace Protocols
{
    /// <summary>
    /// Client for a framed protocol over TCP. Frames run from 0xC0 to 0xC1, with 0xC0, 0xC1 and
    /// 0xDB escaped inside, and carry a one-byte CRC. A background thread gathers received bytes
    /// into dataBuffer, which ReadTCP polls. Connection methods return 0 on success and 36 on
    /// failure.
    /// </summary>
    public class MODBUSTCP_Class
    {
        private byte[] dataBuffer;
        private NetworkStream netStream;
        private bool stopNetwork;
        private string _ipDef;
        private string _portDef;

        /// <summary>
        /// Checking connect and status connect for Modbus
        /// </summary>
        /// <returns>error code. if 0 - have connect. when 36 - cannot connect</returns>
        public byte CheckConnect()
        {
            try
            {
                // Connected reflects the socket state as of the last I/O. A dropped peer may still
                // read as connected until a send or receive fails.
                if (tcpClient.Connected)
                {
                    return 0;
                }
                else
                {
                    return 36;
                }
            }
            catch { }
            // Any exception, such as one from a closed client, counts as not connected.
            return 36;
        }
        /// <summary>
        /// Close and reconnect Modbus tcp/ip
        /// </summary>
        /// <returns>Error code</returns>
        public byte Reconnect()
        {
            try
            {
                // Closing first lets the old receive thread see stopNetwork and exit before
                // Connect starts a new one; otherwise two threads would read the same stream. The
                // address comes from the last successful Connect. Before any such call, parsing
                // fails and 36 is returned.
                CloseClient();
                WaitStopConnect();
                if (Connect(_ipDef, _portDef) == 0)
                {
                    return 0;
                }
                else
                {
                    return 36;
                }
            }
            catch { }
            return 36;
        }
        /// <summary>
        /// Disconnecting from Modem
        /// </summary>
        /// <returns>error code</returns>
        public byte Disconnect()
        {
            try
            {
                CloseClient();
                WaitStopConnect();
            }
            catch { return 36;}
            return 0;
        }
        /// <summary>
        /// Wait for receive thread stop
        /// </summary>
        private void WaitStopConnect()
        {
            // Waits at most 25 x 300 ms = 7.5 s, then returns even if the thread is still running.
            // netStopped starts true, so if no thread was ever started it returns at once.
            byte WaitTime = 25;
            while (WaitTime > 0)
            {
                if (netStopped)
                    return;
                Thread.Sleep(300);
                WaitTime--;
            }
        }
        /// <summary>
        /// Initial port for communication
        /// </summary>
        /// <param name="_ipAddr">IP channel to modem</param>
        /// <param name="_port">Port channel to modem</param>
        /// <returns>Error code</returns>
        public byte Connect(string _ipAddr, string _port)
        {
            try
            {
                // A malformed address or port throws here and is reported as 36.
                IPAddress ipAddress = IPAddress.Parse(_ipAddr);
                Int32 port = Int32.Parse(_port);
                try
                {
                    // A client that is not connected is replaced, as is one whose check throws
                    // after Close, because a closed TcpClient can't be reused.
                    if (!tcpClient.Connected)
                        tcpClient = new TcpClient();
                }
                catch{tcpClient = new TcpClient();}
                try{tcpClient.Connect(ipAddress, port);}
                catch { return 36; }
                netStream = tcpClient.GetStream();
                _ipDef = _ipAddr;
                _portDef = _port;
                stopNetwork = false;                            // cleared before the receive thread looks at it
                Thread ThreadRec = new Thread(ReceiveRun);      // creating thread for receive modem data
                ThreadRec.Start();
            }
            catch
            { return 36; }
            return 0;
        }
        /// <summary>
        /// Close ethernet port
        /// </summary>
        public void CloseClient()
        {
            if (netStream != null)
                netStream.Close();
            if (tcpClient != null)
                tcpClient.Close();
            // Set last; the receive thread notices it on its next pass.
            stopNetwork = true;
        }
        /// <summary>
        /// Thread for reading data from modem
        /// </summary>
        private void ReceiveRun()
        {
            // Reset on start so that WaitStopConnect waits for this thread, not an earlier one.
            netStopped = false;
            byte[] frameBuffer = new byte[0];                   // frame received in parts so far
            while (true)
            {
                try
                {
                    while (netStream.DataAvailable)
                    {
                        // The read size is whatever the socket reports as available right now.
                        // Only the first byte of each chunk is checked for the start byte, so a
                        // chunk starting with 0xC0 drops any partial frame gathered before it.
                        byte[] myReadBuffer = new byte[tcpClient.Available];
                        netStream.Read(myReadBuffer, 0, myReadBuffer.Length);
                        if (myReadBuffer[0] == startByte[0])
                            frameBuffer = new byte[0];                  // a new frame begins
                        frameBuffer = ConcatArrays(frameBuffer, myReadBuffer);
                        // The shared buffer is always swapped for a new array and never edited in
                        // place. A reader holding one reference therefore sees a consistent frame.
                        dataBuffer = frameBuffer;
                    }
                    Thread.Sleep(100);
                }
                catch { }
                // This is checked after every pass, including after a read fails on a closed
                // stream. The thread therefore ends within about one sleep period of CloseClient.
                if (stopNetwork)
                { netStopped = true; return; }
            }
        }
        /// <summary>
        /// Writing data to Modem over ethernet
        /// </summary>
        /// <param name="Command">Command</param>
        /// <param name="Data">Data for Modem</param>
        /// <returns>Error code</returns>
        public byte WriteTCP(byte Command, byte[] Data = null)
        {
            byte[] commandArray = { Command };                      // Command in array 1 byte
            byte crc;                                               // Calculating crc for send packet
            byte[] crcArray;                                        // CRC in array 1 byte
            byte[] frameToSend;
            byte[] frameAfterReplace;                               // Send packet after replace 192, 193, 219 bytes
            int kk;
            byte[] frameForModem;

            if (Data == null) Data = new byte[0];
            try
            {
                // short frame without replace and before replace
                crc = CalcCRC(ConcatArrays(broadcastAddr, serial, function, commandArray, Data));
                crcArray = new byte[] { crc};
                frameToSend = ConcatArrays(broadcastAddr, serial, function, commandArray, Data, crcArray);
                // replacing 192, 193, 219 bytes
                frameAfterReplace = new byte[frameToSend.Length];
                kk = 0;
                foreach (var b in frameToSend)
                {
                    switch (b)
                    {
                        case 192:
                            frameAfterReplace[kk] = 0xDB;
                            Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                            kk++;
                            frameAfterReplace[kk] = 0xDC;
                            break;
                        case 219:
                            frameAfterReplace[kk] = 0xDB;
                            Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                            kk++;
                            frameAfterReplace[kk] = 0xDD;
                            break;
                        case 193:
                            frameAfterReplace[kk] = 0xDB;
                            Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                            kk++;
                            frameAfterReplace[kk] = 0xDE;
                            break;
                        default:
                            frameAfterReplace[kk] = b;
                            break;
                    }
                    kk++;
                }
                // packet for send to Modem
                frameForModem = ConcatArrays(startByte, frameAfterReplace, stopByte);
                // Checked after the frame is built; with no stream, nothing is sent.
                if (netStream == null)
                    return _err(37);                            // no connection: nothing is sent
                netStream.Write(frameForModem, 0, frameForModem.Length);
                return _err();
            }
            catch { return _err(37); }
        }
        /// <summary>
        /// Read data from modem
        /// </summary>
        /// <param name="TimeWait">Time wait in ms</param>
        /// <param name="Data">Reading data</param>
        /// <returns>Error code</returns>
        public byte ReadTCP(int TimeWait, out byte[] Data)
        {
            byte[] replaceData = new byte[] { };            // Empty massive for analising packet
            TimeOut = 0xff;
            // Shrinking to one byte marks that nothing new has arrived. The receive thread
            // replaces the whole array when bytes arrive, so a length above one means a reply has
            // started. On a null buffer this creates a one-byte array.
            Array.Resize(ref dataBuffer, 1);
            dataReceived = false;
            Data = null;
            // Creating time out for read data
            WatchdogTimer.AutoReset = true;
            // TimeWait must be positive. Timer rejects zero or negative intervals, and this line
            // is outside any catch.
            WatchdogTimer.Interval = TimeWait;
            // Removing before adding keeps exactly one handler across repeated reads.
            WatchdogTimer.Elapsed -= new ElapsedEventHandler(TimeOutAction);    // subscribed once, not on every read
            WatchdogTimer.Elapsed += new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Start();
            // Waiting when already have dat from Modem or time out
            while (!dataReceived)
            {
                if (TimeOut == 0)
                {
                    WatchdogTimer.Stop();
                    if (dataBuffer.Length <= 1)
                        return _err(6); // no answer
                    // On timeout a partial frame is still decoded. Without its stop byte it ends
                    // in error 2, or in error 1 if the start byte is missing.
                    break;              // a part of a frame only: checked below
                }
                byte[] received = dataBuffer;                   // one array: the receive thread may hand over a longer one meanwhile
                // The reply is complete once its last byte is the stop byte. Escaping keeps 0xC1
                // out of the frame body, so 0xC1 can only appear there.
                if (received.Length > 1 && received[received.Length - 1] == stopByte[0])
                { dataReceived = true; }        // the whole frame, up to its stop byte
            }
            WatchdogTimer.Stop();
            // Analising and restoring replace
            try
            {
                // A 0xDB followed by 0xDC, 0xDD or 0xDE becomes 0xC0, 0xDB or 0xC1. A 0xDB as the
                // last byte reads past the end and returns 9.
                int kk = 0;
                for (int i = 0; i < dataBuffer.Length; i++)
                {
                    kk++;
                    Array.Resize(ref replaceData, kk);
                    if (dataBuffer[i] == 219)
                    {
                        switch (dataBuffer[i + 1])
                        {
                            case 220:  // DB DC to C0
                                replaceData[kk - 1] = 192;
                                i++;
                                break;
                            case 221:  // DB DD to DB
                                replaceData[kk - 1] = 219;
                                i++;
                                break;
                            case 222:  // DB DE to C1
                                replaceData[kk - 1] = 193;
                                i++;
                                break;
                        }
                    }
                    else
                    { replaceData[kk - 1] = dataBuffer[i]; }
                }
            }
            catch { return _err(9); }
            // Analising frame after restoring
            dataBuffer = replaceData;
            // Analising coorect frame
            try
            {
                if (dataBuffer[0] != 0xC0)
                { return _err(1); }               // error start bit
                if (dataBuffer[dataBuffer.Length - 1] != 0xC1)
                { return _err(2); }               // error stop bit
                // The CRC covers everything between the start byte and the CRC byte, so three
                // bytes are left out: start, CRC and stop. A frame under three bytes makes the
                // array size negative and returns 9.
                byte[] crcFrame = new byte[dataBuffer.Length - 3];       // array for CRC calculating
                for (int i = 1; i < dataBuffer.Length - 2; i++)
                { crcFrame[i - 1] = dataBuffer[i]; }              // creating data array for calculating CRC
                byte recievedCRC = dataBuffer[dataBuffer.Length - 2];    // receive CRC
                // CalcCRC negates the byte sum, so in a good frame the bytes plus the CRC sum to
                // zero modulo 256.
                if (CalcCRC(crcFrame) != recievedCRC)
                { return _err(5); }                                // error CRC
            }
            catch { return _err(9); }
            // Check if have error code from Modem
            try
            {
                // Index 9 is the status byte when the reply is laid out like the sent frame:
                // start, two address bytes, four serial bytes, function, then command. Any nonzero
                // value ends the read with a mapped code. Unknown values become 1, the same code
                // as a bad start byte.
                if (dataBuffer[9] != 0)
                {
                    byte err;
                    switch (dataBuffer[9])
                    {
                        case 1:
                            err = 11;
                            break;  // error answer command for Modem
                        case 2:
                            err = 12;
                            break;  // error CRC for Modem
                        case 3:
                            err = 10;
                            break;  //Error not support function for Modem
                        case 0x08:
                            err = 13;
                            break;  //wait busy time out
                        case 0x16:
                            err = 14;
                            break;  //eeprom not available
                        case 0x17:
                            err = 15;
                            break;  //Data Compare Error
                        case 0x18:
                            err = 16;
                            break;  //write eror
                        case 0x19:
                            err = 17;
                            break;  //erase error
                        case 0x20:
                            err = 18;
                            break;  //Flash not available
                        case 0x21:
                            err = 19;
                            break;  //Erase protect error
                        case 0x22:
                            err = 20;
                            break;  //flash operating error
                        case 0x32:
                            err = 21;
                            break;  //answer wait time out
                        // identification errors
                        case 0x11:
                            err = 25;
                            break;  //Default Password
                        case 0x12:
                            err = 26;
                            break;  //Trial password wrond
                        case 0x13:
                            err = 27;
                            break;  //Wait password wrond
                        case 0x14:
                            err = 28;
                            break;  //Trial block
                        default:
                            err = 1;
                            break;
                    }
                    return _err(err);
                }
            }
            catch { return _err(9); }
            // Receive data if answer OK
            try
            {
                // The payload is everything after the status byte up to the CRC. Length minus 12
                // counts the ten header bytes, the CRC and the stop byte. Example: a 15-byte frame
                // gives 3 bytes from indices 10 to 12, and a 12-byte frame gives an empty array. A
                // shorter frame makes Resize throw and returns 8.
                Array.Resize(ref Data, dataBuffer.Length - 12);
                for (int i = 10; i < dataBuffer.Length - 2; i++)
                {
                    Data[i-10] = dataBuffer[i];
                }
            }
            catch { return _err(8); }
            return _err();
        }
        /// <summary>
        /// Time out action for read data
        /// </summary>
        /// <param name="sender">Default</param>
        /// <param name="e">Default</param>
        private void TimeOutAction(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread. TimeOut is volatile, so the polling loop sees the change.
            TimeOut = 0;
        }
        /// <summary>
        /// Calculating CRC
        /// </summary>
        /// <param name="FrameData">Frame start from FrameType frame</param>
        /// <returns>byte CRC</returns>
        public byte CalcCRC(byte[] FrameData)
        {
            // Byte arithmetic wraps, so the result is the negated sum modulo 256. Example: bytes
            // 0x01 and 0x02 give 0x00 - 0x03 = 0xFD. A null array lands in the catch and gives 0.
            byte CRC = 0;             // CRC for calculating
            try
            {
                for (int i = 0; i < FrameData.Length; i++)
                { CRC -= FrameData[i]; }
                return CRC;
            }
            catch { return CRC; }
        }
        /// <summary>
        /// Error code
        /// </summary>
        /// <param name="le">Error code</param>
        /// <returns>Error code</returns>
        private byte _err(byte le = 0) { return le; }
        /// <summary>
        /// Conectig bytes array
        /// </summary>
        /// <typeparam name="T">byte</typeparam>
        /// <param name="list">byte</param>
        /// <returns></returns>
        private static T[] ConcatArrays<T>(params T[][] list)
        {
            // A null array in the list throws. The callers' try blocks turn that into an error
            // code.
            T[] result = new T[list.Sum(a => a.Length)];
            int offset = 0;
            for (int x = 0; x < list.Length; x++)
            {
                list[x].CopyTo(result, offset);
                offset += list[x].Length;
            }
            return result;
        }

        private byte[] startByte = { 0xc0 };
        private byte[] stopByte = { 0xc1 };
        public byte[] function = { 0xd3 };
        /// <summary>
        /// Four zero bytes unless the caller sets them. They go into every frame and its CRC.
        /// </summary>
        public byte[] serial = new byte[4];
        private byte[] broadcastAddr = { 0xFF, 0xFF };
        private volatile byte TimeOut = 0xFF;
        private bool dataReceived = false;
        private System.Timers.Timer WatchdogTimer = new System.Timers.Timer();
        private TcpClient tcpClient = new TcpClient();
        private bool netStopped = true;

    }
}
