using System;
using System.Linq;
using System.Threading;
using System.Timers;
using System.IO.Ports;

namespace Protocols
{
    /// <summary>
    /// Serial client for the same 0xC0/0xC1 framing and escaping, with a three-byte title, a
    /// request counter and a CRC-16. The port is static, so every instance shares it, and reopening
    /// in one closes it for the others.
    /// </summary>
    public class VTP_Class
    {
        // Instance of serial class
        static SerialPort _serialPort = new SerialPort();    // class for host COM port
        private byte[] startByte = { 0xc0 };
        private byte[] stopByte = {0xc1};
        private byte[] DataBuffer;                         // buffer for receive data
        private byte[] TitleToModem = {0x20, 0x03, 0x73},
                        TitleFromModem = {0x20, 0x83, 0x73};
        /// <summary>
        /// Wraps from 255 to 0 and counts every request sent by this instance.
        /// </summary>
        private byte CommandCount = 0;
        private volatile byte TimeOut = 0xFF;               // set by the timer thread
        private volatile bool DataReceived = false;         // set by the port's event thread
        // Watchdog timer
        System.Timers.Timer WatchdogTimer = new System.Timers.Timer();
        public VTP_Class()
        {
        }
        /// <summary>
        /// Calculating CRC
        /// </summary>
        /// <param name="FrameData">Frame start from FrameType frame</param>
        /// <returns>CRC</returns>
        public UInt16 CalcCRC(byte[] FrameData)
        {
            // Standard CRC-16/MODBUS: start value 0xFFFF, reflected polynomial 0xA001. The ASCII
            // bytes "123456789" give 0x4B37. A null array gives 0xFFFF.
            int crc = 0xffff;                                       // CRC
            try
            {
                for (int i = 0; i < FrameData.Length; i++) // loop for all bytes to calculate CRC
                {
                    crc = crc ^ FrameData[i];                    // XOR byte to CRC
                    for (int ii = 0; ii < 8; ii++)                   // loop for all bits and calculating CRC
                        if ((crc & 0x0001) == 0x0001)
                            crc = (crc >> 1) ^ 0xA001;
                        else crc = crc >> 1;
                }
                return (UInt16)crc;
            }
            catch { return (UInt16)crc; }
        }
        private static UInt16 SwapBytes(UInt16 src)
        {
            // Example: 0x1234 becomes 0x3412.
            return (UInt16)(((src << 8) & 0xFF00) | (src >> 8));
        }
        /// <summary>
        /// Error code
        /// </summary>
        /// <param name="le">Error code</param>
        /// <returns>Error code</returns>
        private byte _err(byte le = 0) { return le; }
        /// <summary>
        /// Initial port for communication
        /// </summary>
        /// <param name="_PortName">Port name</param>
        /// <param name="_BaudRate">Port baudrate</param>
        /// <param name="_DataBits">Port databits: 8 or 7</param>
        /// <param name="_StopBits">Port stopbits: 1 or 2</param>
        /// <param name="_DtrRts">Port flow control: 0 - Dtr/Rts off, 1 - Dtr/Rts on</param>
        /// <returns>Error code</returns>
        public byte InitCOMPort(string _PortName, int _BaudRate, int _DataBits, int _StopBits, int _DtrRts)
        {
            try
            {
                // An open port is closed first so its name and settings can be changed, with a 100
                // ms pause before it is reopened.
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    Thread.Sleep(100);
                }
                _serialPort.PortName = _PortName;
                _serialPort.BaudRate = _BaudRate;
                _serialPort.DataBits = _DataBits;
                _serialPort.Parity = Parity.None;
                _serialPort.Handshake = Handshake.None;
                // Any value other than 1 selects two stop bits. Likewise, any DtrRts other than 1
                // turns DTR and RTS off.
                if (_StopBits == 1) _serialPort.StopBits = StopBits.One;
                else _serialPort.StopBits = StopBits.Two;
                if (_DtrRts == 1)
                {
                    _serialPort.DtrEnable = true;
                    _serialPort.RtsEnable = true;
                    
                }
                else
                {
                    _serialPort.DtrEnable = false;
                    _serialPort.RtsEnable = false;
                }
            }
            catch { return _err(25); }
            try 
            {
                _serialPort.Open();
                if (!_serialPort.IsOpen)
                {
                    return _err(25);         
                }
            }
            catch { return _err(25); }
            return _err();
        }
        /// <summary>
        /// Close port
        /// </summary>
        public void CloseCOMPort()
        {
            try {_serialPort.Close();}
            catch {}
        }
        /// <summary>
        /// Both values are in milliseconds and apply to the shared port.
        /// </summary>
        public void COMPortTimeOut(int Read, int Write)
        {
            _serialPort.ReadTimeout = Read;
            _serialPort.WriteTimeout = Write;
        }
        /// <summary>
        /// Conectig bytes array
        /// </summary>
        /// <typeparam name="T">byte</typeparam>
        /// <param name="list">byte</param>
        /// <returns></returns>
        private static T[] ConcatArrays<T>(params T[][] list)
        {
            var result = new T[list.Sum(a => a.Length)];
            int offset = 0;
            for (int x = 0; x < list.Length; x++)
            {
                list[x].CopyTo(result, offset);
                offset += list[x].Length;
            }
            return result;
        }
        /// <summary>
        /// Writing data to Modem
        /// </summary>
        /// <param name="Command">Command</param>
        /// <param name="Data">Writing data</param>
        /// <returns></returns>
        public byte COMPortWrite(byte Command, byte[] Data = null)
        {
            byte[] countArray = new byte[1];
            byte[] frameType = {Command};
            byte[] crc;                                             // Calculating crc for send packet
            byte[] frameToSend;
            byte[] frameAfterReplace;                               // Send packet after replace 192, 193, 219 bytes
            int kk;
            byte[] frameForModem;

            if (Data == null) Data = new byte[0];
            if (CommandCount-1 == 255) CommandCount = 0;
            countArray[0] = CommandCount;
            // After the increment, (byte)(CommandCount - 1) is the counter just sent, which
            // COMPortRead expects back at index 4. Byte arithmetic wraps: after sending 255 the
            // counter is 0, and (byte)(0 - 1) is 255 again.
            CommandCount++;
            try
            {
                // short frame without replace and before replace
                crc = BitConverter.GetBytes(CalcCRC(ConcatArrays(TitleToModem, countArray, frameType, Data)));
                frameToSend = ConcatArrays(TitleToModem, countArray, frameType, Data, crc);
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
                // Writing on a closed port throws and returns 24.
                _serialPort.Write(frameForModem, 0, frameForModem.Length);  // writing data
                return _err();
            }
            catch { return _err(24); }
        }
        /// <summary>
        /// Time out action for read data
        /// </summary>
        /// <param name="sender">default</param>
        /// <param name="e">default</param>
        private void TimeOutAction(object sender, ElapsedEventArgs e)
        {    
            TimeOut = 0;
        }
        /// <summary>
        /// Event handler indicating data received over the port
        /// </summary>
        /// <param name="sender">default</param>
        /// <param name="e">default</param>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            int bytes;
            try
            {
                bytes = _serialPort.BytesToRead;
            }
            catch { return; }
            // Runs on the port's event thread. Fewer than 9 bytes never signals, since the
            // shortest valid reply is 9 bytes: start, title, counter, status, two CRC bytes and
            // stop. The 35 ms pause lets the rest of the frame arrive before everything buffered
            // is read at once.
            if (bytes > 8)
            {
                byte[] received = null;                             // stays null if the port can't be read: the reader returns 9
                try
                {
                    Thread.Sleep(35);
                    bytes = _serialPort.BytesToRead;
                    received = new byte[bytes];
                    _serialPort.Read(received, 0, bytes);
                }
                catch { received = null; }
                if (!DataReceived) DataBuffer = received;           // a frame the reader is decoding is not replaced
                DataReceived = true;
            }
        }
        /// <summary>
        /// Read data from modem
        /// </summary>
        /// <param name="TimeWait">Time wait in ms</param>
        /// <param name="Data">Receive data</param>
        /// <returns>Error code</returns>
        public byte COMPortRead(int TimeWait, out byte[] Data)
        {
            byte[] replaceData = new byte[] { };            // Empty massive for analising packet
            TimeOut = 0xff;
            Array.Resize(ref DataBuffer, 1);
            Array.Resize(ref replaceData, 1);
            DataReceived = false;
            Data = null;
            // Creating time out for read data
            WatchdogTimer.AutoReset = true;
            WatchdogTimer.Interval = TimeWait;
            WatchdogTimer.Elapsed -= new ElapsedEventHandler(TimeOutAction);    // subscribed once, not on every read
            WatchdogTimer.Elapsed += new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Start();
            // Creating subscrite for read event from port
            _serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            // Removing before adding keeps exactly one handler across repeated reads.
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            // Waiting when already have dat from Modem or time out
            while (!DataReceived)
            {
                // A timeout always returns 6 here. The handler hands over its buffer only together
                // with DataReceived, so a partial frame is never decoded.
                if (TimeOut == 0) 
                    {
                        WatchdogTimer.Stop(); 
                        return _err(6); // no answer
                    }
            }
            WatchdogTimer.Stop();
            // Analising and restoring replace
            try
            {
                int kk = 0;
                // A 0xDB followed by 0xDC, 0xDD or 0xDE becomes 0xC0, 0xDB or 0xC1. A 0xDB as the
                // last byte reads past the end and returns 9.
                for (int i = 0; i < DataBuffer.Length; i++)
                {
                    kk++;
                    Array.Resize(ref replaceData, kk);
                    if (DataBuffer[i] == 219)
                    {
                        switch (DataBuffer[i + 1])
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
                    {  replaceData[kk - 1] = DataBuffer[i]; }
                }
            }
            catch { return _err(9); }
            // Analising frame after restoring
            DataBuffer = replaceData;
            // Analising coorect frame
            try
            {
                if (DataBuffer[0] != 0xC0)
                { return _err(1); }               // error start bit
                if (DataBuffer[DataBuffer.Length - 1] != 0xC1)
                { return _err(2); }               // error stop bit
                // Replies must carry the title 20 83 73 at indices 1 to 3.
                if (DataBuffer[1] != TitleFromModem[0] || DataBuffer[2] != TitleFromModem[1] || DataBuffer[3] != TitleFromModem[2])
                { return _err(3); }                                // Error Title from Modem
                // The counter echoed at index 4 must match the last request sent. A reply to an
                // earlier request fails with 4.
                if (DataBuffer[4] != (byte)(CommandCount - 1))
                { return _err(4); }                                // error request number
                // The CRC covers title, counter, status and data. Length minus 4 leaves out the
                // start byte, the two CRC bytes and the stop byte.
                byte[] crcFrame = new byte[DataBuffer.Length - 4];       // array for CRC calculating
                for (int i = 1; i < DataBuffer.Length - 3; i++)
                { crcFrame[i - 1] = DataBuffer[i]; }              // creating data array for calculating CRC
                // The received CRC is read with its first byte as the high byte. Combined with
                // SwapBytes, this means the frame carries the low byte first. Example: a computed
                // 0x1234 must arrive as 34 12.
                UInt16 recievedCRC = (UInt16)((DataBuffer[DataBuffer.Length - 3] << 8) + DataBuffer[DataBuffer.Length - 2]);    // receive CRC
                if (SwapBytes(CalcCRC(crcFrame)) != recievedCRC)
                { return _err(5); }  // error CRC
            }
            catch { return _err(9); }
            // Check if have error code from Modem
            try
            {
                // Index 5 is the status byte, following the start byte, three title bytes and the
                // counter. Nonzero values map to library codes; unknown ones become 1.
                if (DataBuffer[5] != 0)
                {
                    byte err;
                    switch (DataBuffer[5])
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
                        // COM error
                        case 0x40:
                            err = 22;
                            break;  //break opening port
                        case 0x41:
                            err = 23;
                            break;  //parity error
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
                // The payload lies between the status byte and the CRC. Length minus 9 counts six
                // header bytes, two CRC bytes and the stop byte. Example: a 12-byte frame gives 3
                // bytes from indices 6 to 8. A frame under 9 bytes makes Resize throw and returns
                // 8.
                Array.Resize(ref Data, DataBuffer.Length - 9);
                for (int i = 6; i < DataBuffer.Length - 3; i++)
                {
                    Data[i - 6] = DataBuffer[i];
                }
            }
            catch { return _err(8); }
            return _err();
        }

    }
}
