/*
 * Exchanges commands with a modem over one serial port in three framings: AT text, and binary
 * frames here called VTP and MODBUS. The binary writers build title, fields and checksum, escape
 * 0xC0, 0xC1 and 0xDB as two-byte 0xDB sequences, wrap the result in 0xC0 and 0xC1, and write it.
 * The readers spin until DataReceivedHandler captures a reply or the watchdog fires. They then
 * undo the escaping, check delimiters, title, counter and checksum, translate device error codes,
 * and return the payload. Each VTP read checks the counter left by the preceding VTP write.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;

namespace Protocols
{
    public class Find_Class
    {
        /// <summary>
        /// An instance field, so each Find_Class owns its own port.
        /// </summary>
        private SerialPort _serialPort = new SerialPort();
        /// <summary>
        /// Set to 0 by TimeOutAction on the timer thread and to 0xFF when a read starts; volatile
        /// so the spinning reader sees the change.
        /// </summary>
        private volatile byte TimeOut = 0xFF;
        private volatile bool DataReceived = false; 
        /// <summary>
        /// Holds the raw chunk captured by the handler; after a binary read it is replaced by the
        /// unescaped frame.
        /// </summary>
        private byte[] DataBuffer;

        private System.Timers.Timer WatchdogTimer = new System.Timers.Timer();
        
        /// <summary> SLIP Служебные байты </summary>
        private byte[] startByte = new byte[] { 0xC0 };
        private byte[] stopByte = new byte[] { 0xC1 };

        /// <summary>
        /// Three-byte header placed at the front of every VTP frame sent; replies must carry
        /// TitleFromModemVTP instead.
        /// </summary>
        private byte[] TitleToModemVTP = new byte[] { 0x20, 0x03, 0x73 };
        /// <summary>
        /// Two-byte header of outgoing MODBUS frames; the MODBUS reader expects the same two bytes
        /// at the start of replies.
        /// </summary>
        public byte[] TitleToModemMODBUS = new byte[] { 0xD3, 0xD3 };

        private byte[] TitleFromModemVTP = new byte[] { 0x20, 0x83, 0x73 };

        
        /// <summary>
        /// Sequence number for the next VTP frame. As a byte it wraps from 255 to 0, and
        /// COMPortReadVTP compares the reply's counter with (byte)(CommandCount - 1), the number
        /// last sent.
        /// </summary>
        private byte CommandCount = 0;

        #region ============ СЛУЖЕБНЫЕ ПРОЦЕДУРЫ ============
        /// <summary>
        /// Returns its argument unchanged; all status codes pass through it.
        /// </summary>
        byte _err(byte le = 0x00)
        {
            return le;
        }
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ РАБОТЫ С COM-ПОРТОМ ============
        public byte InitCOMPort(string _PortName, int _BaudRate, int _DataBits, int _StopBits, int _DtrRts)
        {

            try
            {
                // The pause after closing gives the port time to be released before
                // reconfiguration and reopening.
                if (_serialPort.IsOpen) { _serialPort.Close(); Thread.Sleep(100); };

                //Установка параметров
                _serialPort.PortName = _PortName;
                _serialPort.BaudRate = _BaudRate;
                _serialPort.DataBits = _DataBits;
                _serialPort.Parity = Parity.None;
                _serialPort.Handshake = Handshake.None;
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
            catch
            {
                // 25 stands for both a rejected setting and a failed open.
                return _err(25);
            }

            try
            {
                _serialPort.Open();
                if (!_serialPort.IsOpen)
                {
                    return _err(25);
                }

            }
            catch
            {
                return _err(25);
            };

            return _err(0x00);
        }

        public void CloseCOMPort()
        {
            try { _serialPort.Close(); }
            catch { };
        }
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ CRC ============
        /// <summary>
        /// Bitwise CRC: each byte is XORed into the low end of the 0xFFFF start value, then eight
        /// right shifts follow, each XORing in 0xA001 when the bit shifted out was 1. The value
        /// never exceeds 16 bits, so the cast loses nothing. A null array throws inside the try,
        /// and 0xFFFF comes back.
        /// </summary>
        public UInt16 CalcCRCvtp (byte[] FrameData)
        {
            const UInt16 magic_key = 0xA001;
            UInt32 crc = 0xFFFF;
            try
            {
                for (int j = 0; j < FrameData.Length; j++)
                {
                    crc ^= FrameData[j];
                    for (int i = 0; i < 8; i++)
                        if ((crc & 0x0001) == 1) crc = (crc >> 1) ^ magic_key;
                        else crc >>= 1;
                }
                return (UInt16)crc;
            }
            catch
            {
                return (UInt16)crc;
            }
        }

        /// <summary>
        /// Returns the negated byte sum, so frame plus checksum add to 0 mod 256. For D3 D3 05 the
        /// sum 0x1AB truncates to 0xAB and the result is 0x55. A null array yields 0.
        /// </summary>
        public byte CalcCRCmodbus(byte[] FrameData)
        {
            byte DataSum = 0;
            try
            {
                for (int j = 0; j < FrameData.Length; j++)
                {
                    DataSum -= FrameData[j];
                }
                return DataSum;
            }
            catch
            {
                return DataSum;
            }
        }
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ СКЛЕЙКИ МАССИВОВ ============
        /// <summary>
        /// Copies the arrays end to end, in argument order, into one array sized by their total
        /// length. A null argument throws, which is why both writers replace a null Data with an
        /// empty array.
        /// </summary>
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
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ ОБРАБОТКИ ЧИСЕЛ ============
        //Поменять местами байты в числе
        private static UInt16 SwapBytes(UInt16 src)
        {
            // The cast keeps only the low 16 bits of the shift, so 0x1234 gives lo 0x3400 and the
            // result 0x3412.
            var lo = (UInt16)(src << 8);
            return (UInt16)(lo | (src >> 8));
        }

        /// <summary>
        /// Builds the result one bit at a time: bit i is the XOR of ModemKey's bit NumberBit1[i]
        /// and PCKey's bit NumberBit2[i]. With ModemKey = 1 &lt;&lt; 12 and PCKey = 0, bit 0 is set
        /// because NumberBit1[0] is 12. Setting bit 31 sets the int's sign bit, so the result can
        /// be negative.
        /// </summary>
        public static int CalcPSW(int ModemKey, int PCKey)
        {
            int result = 0;

            byte[] NumberBit1 = new byte[32]{12 ,18, 27, 25, 5, 3, 7, 17, 23, 29, 
                                     16, 21, 26, 0, 9, 20, 4, 8, 2, 24, 30, 
                                     19, 15, 1, 22,10,11, 14, 31, 13, 6, 28 }; 
            byte[] NumberBit2 = new byte[32]{14 ,19, 4, 26, 6, 31, 
                                     29, 18, 30, 23, 16, 8, 27, 12, 
                                     3, 15, 1, 11, 10, 25, 7, 13, 
                                     9, 24, 28, 0, 21, 22, 5, 17, 20,2 }; 

            for (int i = 0; i < 32; i++)
                if ((((ModemKey & (1 << NumberBit1[i])) != 0) ^
                   ((PCKey & (1 << NumberBit2[i])) != 0))) 
                    result = result | (1 << i);

            return result;
        }
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ AT-ПРОТОКОЛА ============
        #region ============ ПРОЦЕДУРЫ ДЛЯ ЗАПИСИ ДАННЫХ ============
        /// <summary>
        /// Sends the command as ASCII bytes; returns 0, or 0x18 when encoding or writing throws.
        /// </summary>
        public byte COMPortWriteAT(String Command, bool Termination)
        {
            try
            {
                byte[] data = System.Text.Encoding.ASCII.GetBytes(Command);
                _serialPort.Write(data, 0, data.Length);
                if (Termination)
                {
                    WriteTermination();
                };
                return _err(0x00);
            }
            catch
            {
                return _err(0x18);
            }

        }

        private void WriteTermination() //Запись терминатора в порт
        {
            // The terminator is a single carriage return, byte 0x0D.
            byte[] data = System.Text.Encoding.ASCII.GetBytes("\x0D");
            _serialPort.Write(data, 0, data.Length);
        }
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ ЧТЕНИЯ ДАННЫХ ============
        /// <summary>
        /// Same text parsing as the AT reader: waits up to TimeWait ms, strips CR and LF, requires
        /// '&gt;' among the last two characters and, with Confirm, an OK before them. Returns 0,
        /// 0x06 on timeout, 0x07 on a missing prompt or OK, and 0xFF when parsing throws.
        /// </summary>
        public byte COMPortReadAT(int TimeWait, bool Confirm, out string Data)
        {
            byte[] _buffer = new byte[0];
            TimeOut = 0xFF;
            Array.Resize(ref DataBuffer, 1);
            Array.Resize(ref _buffer, 1);
            DataReceived = false;
            Data = null;

            WatchdogTimer.AutoReset = true;
            WatchdogTimer.Interval = TimeWait;
            // Removing before adding keeps a single subscription however many reads run.
            WatchdogTimer.Elapsed -= new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Elapsed += new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Start();
            _serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);


            // Spins on the calling thread until the handler sets DataReceived or the timer zeroes
            // TimeOut.
            while (!DataReceived)
            {
                if (TimeOut == 0)
                {
                    WatchdogTimer.Stop();
                    return _err(0x06);
                }
            }
            WatchdogTimer.Stop();

            try
            {
                int len = 0;
                for (int i = 0; i < DataBuffer.Length; i++)
                {
                    if ((DataBuffer[i] != 0x0A) && (DataBuffer[i] != 0x0D))
                    {
                        len++;
                        Array.Resize(ref _buffer, len);
                        _buffer[len - 1] = DataBuffer[i];
                    }
                }
                Data = System.Text.Encoding.ASCII.GetString(_buffer);
                // "AB\r\nOK\r\n> " is "ABOK> " after stripping, passes because '>' is second to
                // last, and becomes "ABOK" once the two-character tail is removed.
                if ((Data[Data.Length - 1] != '>') && (Data[Data.Length - 2] != '>'))
                {
                    return _err(0x07);
                }
                Data = Data.Remove(Data.Length - 2, 2);
                if ((Confirm) && (Data[Data.Length - 1] != 'K' || Data[Data.Length - 2] != 'O'))
                {
                    return _err(0x07);
                }
                if (Confirm)
                {
                    // Four characters go from the end, the OK among them.
                    Data = Data.Remove(Data.Length - 4, 4);
                }
            }
            catch
            {
                return _err(0xFF);
            }
            return _err(0x00);
        }
        #endregion
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ ВТП-ПРОТОКОЛА ============
        #region ============ ПРОЦЕДУРЫ ДЛЯ ЗАПИСИ ДАННЫХ ============
        /// <summary>
        /// Unescaped frame: 20 03 73, counter, Command, Data, then two CRC bytes; the first frame
        /// for Command 0x05 without data is 20 03 73 00 05 followed by the CRC. Returns 0, or 0x18
        /// when building or writing throws.
        /// </summary>
        public byte COMPortWriteVTP(byte Command, byte[] Data = null)
        {
            byte[] countArray = new byte[1];
            byte result;

            //Command
            byte[] commandArray = new byte[] { Command };

            //Data

            if (Data == null) Data = new byte[] { };


            //Count
            if (CommandCount - 1 == 255) CommandCount = 0;
            // The counter is read before incrementing, so the frame carries the value the reader
            // later recovers as CommandCount - 1.
            countArray[0] = CommandCount;
            CommandCount++;

            try
            {
                // The CRC covers title, counter, command and data. BitConverter emits the host's
                // byte order, low byte first on little-endian machines, which the reader matches
                // through SwapBytes.
                byte[] CRC = BitConverter.GetBytes(CalcCRCvtp(ConcatArrays(TitleToModemVTP,
                                                                                      countArray,
                                                                                      commandArray,
                                                                                      Data)));
                

                byte[] frameToSend = ConcatArrays(TitleToModemVTP,
                                                countArray,
                                                commandArray,
                                                Data,
                                                CRC);


                // Starts at the unescaped length and grows by one for each escaped byte, so i
                // always points at the next free slot.
                byte[] frameAfterReplace = new byte[frameToSend.Length];

                int i = 0;

                              

                foreach (byte b in frameToSend)
                {
                    switch (b)
                    {
                        // 0xC0, 0xDB and 0xC1 never appear raw inside the frame; each becomes 0xDB
                        // followed by 0xDC, 0xDD or 0xDE. The bytes 20 C0 05 go out as 20 DB DC
                        // 05.
                        case 0xC0:
                            {
                                frameAfterReplace[i] = 0xDB;
                                Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                                i++;
                                frameAfterReplace[i] = 0xDC;
                            }
                            break;
                        case 0xDB:
                            {
                                frameAfterReplace[i] = 0xDB;
                                Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                                i++;
                                frameAfterReplace[i] = 0xDD;                                
                            }
                            break;

                        case 0xC1:
                            {
                                frameAfterReplace[i] = 0xDB;
                                Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                                i++;
                                frameAfterReplace[i] = 0xDE;                              
                            }
                            break;
                        default:
                            {                                
                                frameAfterReplace[i] = b;
                            }
                            break;
                    }
                    i++;
                }
               

                // Delimiters are added after escaping, so they are the only raw 0xC0 and 0xC1 in
                // what is written.
                byte[] frameForModem = ConcatArrays(startByte,
                                                    frameAfterReplace,
                                                    stopByte);

                _serialPort.Write(frameForModem, 0, frameForModem.Length);

                result = _err(0x00);
            }
            catch
            {
                result = 0x18;
            }

            return _err(result);
        }
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ ЧТЕНИЯ ДАННЫХ ============
        /// <summary>
        /// Returns 0 with the payload in Data, 0x06 on timeout, 0x01 without a leading 0xC0, 0x02
        /// without a trailing 0xC1, 0x03 on a wrong title, 0x04 on a counter mismatch, 0x05 on a
        /// CRC mismatch, 0x09 when the checks throw, 0x08 when copying the payload fails, or else a
        /// translated device error code.
        /// </summary>
        public byte COMPortReadVTP(int TimeWait, out byte[] Data)
        {
            byte[] _buffer = new byte[0];
            TimeOut = 0xFF;
            Array.Resize(ref DataBuffer, 1);
            Array.Resize(ref _buffer, 1);
            DataReceived = false;
            Data = null;

            WatchdogTimer.AutoReset = true;
            WatchdogTimer.Interval = TimeWait;
            // A single subscription survives repeated reads because the handler is removed before
            // being added.
            WatchdogTimer.Elapsed -= new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Elapsed += new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Start();
            _serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);


            // Busy-wait until a chunk is captured or the watchdog fires.
            while (!DataReceived)
            {
                if (TimeOut == 0)
                {
                    WatchdogTimer.Stop();
                    return _err(0x06);
                }
            }

            WatchdogTimer.Stop();



            try
            {
                int len = 0;
                // Reverses the escaping: a 0xDB and the byte after it collapse into one output
                // byte, and i skips the second. A 0xDB as the very last byte indexes past the end,
                // throws, and yields 0x09.
                for (int i = 0; i < DataBuffer.Length; i++)
                {
                    
                    len++;
                    Array.Resize(ref _buffer, len);
                    if (DataBuffer[i] == 0xDB)
                    {

                        switch (DataBuffer[i+1])
                        {
                            case 0xDC:
                                {
                                    _buffer[len - 1] = 0xC0;
                                    i++;
                                }
                                break;
                            case 0xDD:
                                {
                                    _buffer[len - 1] = 0xDB;
                                    i++;
                                }
                                break;      
                            case 0xDE:
                                {
                                    _buffer[len - 1] = 0xC1;
                                    i++;
                                }
                                break;                            
                        }
                    }
                    else
                    {
                        _buffer[len - 1] = DataBuffer[i];
                    }
                }

                DataBuffer = _buffer;

                // Layout after unescaping: [0] 0xC0, [1..3] title 20 83 73, [4] counter, [5]
                // device error code, [6..Length-4] payload, [Length-3..Length-2] CRC, [Length-1]
                // 0xC1.
                if (DataBuffer[0] != 0xC0)
                {
                    return _err(0x01);
                }

                if (DataBuffer[DataBuffer.Length - 1] != 0xC1)
                {
                    return _err(0x02);
                }

                if (DataBuffer[1] != TitleFromModemVTP[0] ||
                    DataBuffer[2] != TitleFromModemVTP[1] ||
                    DataBuffer[3] != TitleFromModemVTP[2])
                {
                    return _err(0x03);
                }

                // The reply must echo the counter of the latest COMPortWriteVTP. After 255 is sent
                // the counter wraps to 0, and (byte)(0 - 1) is 255 again.
                if (DataBuffer[4] != (byte)(CommandCount - 1))
                {
                    return _err(0x04);
                }
                
                //CRC
                byte[] FrameData = new byte[DataBuffer.Length - 4];
                // Copies bytes 1 to Length-4 (title, counter, error code and payload), the same
                // span the sender fed to the CRC.
                for (int i = 1; i < DataBuffer.Length - 3; i++)
                {
                    FrameData[i-1] = DataBuffer[i];
                }
                // Reads the CRC high byte first. Comparing it with the swapped computed value
                // therefore matches a CRC stored low byte first: a computed 0x1234 stored as 34 12
                // reads as 0x3412, which equals SwapBytes(0x1234).
                UInt16 CRC = (UInt16)((DataBuffer[DataBuffer.Length - 3] << 8) + 
                                         DataBuffer[DataBuffer.Length - 2]);
                if (SwapBytes(CalcCRCvtp(FrameData)) != CRC)
                {
                    return _err(0x05);
                }

                //Code Error
                if (DataBuffer[5] != 0x00)
                {
                    // A nonzero device code is translated into the library's own code and returned
                    // in place of a payload; codes not listed become 0x01.
                    switch (DataBuffer[5])
                    {
                        case 0x01: DataBuffer[5] = 0x0B; break;
                        case 0x02: DataBuffer[5] = 0x0C; break;
                        case 0x03: DataBuffer[5] = 0x0A; break;
                        case 0x08: DataBuffer[5] = 0x0D; break;
                        case 0x16: DataBuffer[5] = 0x0E; break;
                        case 0x17: DataBuffer[5] = 0x0F; break;
                        case 0x18: DataBuffer[5] = 0x10; break;
                        case 0x19: DataBuffer[5] = 0x11; break;
                        case 0x20: DataBuffer[5] = 0x12; break;
                        case 0x21: DataBuffer[5] = 0x13; break;
                        case 0x22: DataBuffer[5] = 0x14; break;
                        case 0x32: DataBuffer[5] = 0x15; break;
                        case 0x40: DataBuffer[5] = 0x16; break;
                        case 0x41: DataBuffer[5] = 0x17; break;
                        default:   DataBuffer[5] = 0x01; break;
                    }
                    return _err(DataBuffer[5]);
                }
            }
            catch
            {
                return _err(0x09);
            }

            try
            {
                // Array.Resize on the null out parameter allocates a new array. Its length leaves
                // out the nine framing bytes (two delimiters, title, counter, error code, CRC), so
                // a 12-byte frame yields 3 payload bytes.
                Array.Resize(ref Data, DataBuffer.Length - 9);
                for (int i = 6; i < DataBuffer.Length - 3; i++)
                {
                    Data[i-6] = DataBuffer[i];
                }
            }
            catch
            {
                return _err(0x08);
            }
            return _err(0x00);
        }
        #endregion
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ MODBUS-ПРОТОКОЛА ============
        #region ============ ПРОЦЕДУРЫ ДЛЯ ЗАПИСИ ДАННЫХ ============
        /// <summary>
        /// Unescaped frame: D3 D3, Command, Data, then one checksum byte from CalcCRCmodbus over
        /// all of these. Escaping and delimiters work as in the VTP writer, but no sequence counter
        /// is sent. Returns 0 or 0x18.
        /// </summary>
        public byte COMPortWriteMODBUS(byte Command, byte[] Data = null)
        {
            byte[] commandArray = new byte[]{Command};
            byte Crc;
            byte[] CrcByte;
            byte[] frameAfterReplace;
            byte result;

            if (Data == null) Data = new byte[] { };


            try
            {
                // For Command 0x05 with no data the checksum is 0x55, so the frame before escaping
                // is D3 D3 05 55.
                Crc = CalcCRCmodbus(ConcatArrays(TitleToModemMODBUS,
                                                commandArray,
                                                Data));
                CrcByte = new byte[] { Crc };
                 

                byte[] frameToSend = ConcatArrays(TitleToModemMODBUS,
                                                commandArray,
                                                Data,
                                                CrcByte);


                frameAfterReplace = new byte[frameToSend.Length];

                int i = 0;



                // Escaping as in the VTP writer; a checksum that happens to equal 0xC0, 0xC1 or
                // 0xDB is escaped too.
                foreach (byte b in frameToSend)
                {
                    switch (b)
                    {
                        case 0xC0:
                            {
                                frameAfterReplace[i] = 0xDB;
                                Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                                i++;
                                frameAfterReplace[i] = 0xDC;
                            }
                            break;
                        case 0xDB:
                            {
                                frameAfterReplace[i] = 0xDB;
                                Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                                i++;
                                frameAfterReplace[i] = 0xDD;
                            }
                            break;

                        case 0xC1:
                            {
                                frameAfterReplace[i] = 0xDB;
                                Array.Resize(ref frameAfterReplace, frameAfterReplace.Length + 1);
                                i++;
                                frameAfterReplace[i] = 0xDE;
                            }
                            break;
                        default:
                            {
                                frameAfterReplace[i] = b;
                            }
                            break;
                    }
                    i++;
                }


                byte[] frameForModem = ConcatArrays(startByte,
                                                    frameAfterReplace,
                                                    stopByte);

                _serialPort.Write(frameForModem, 0, frameForModem.Length);

                result = _err(0x00);
            }
            catch
            {
                result = 0x18;
            }

            return _err(result);
        }
        #endregion

        #region ============ ПРОЦЕДУРЫ ДЛЯ ЧТЕНИЯ ДАННЫХ ============
        /// <summary>
        /// Status codes as in COMPortReadVTP, except that no counter is checked, so 0x04 never
        /// comes back; the translated device codes also include 0x19 to 0x1C.
        /// </summary>
        public byte COMPortReadMODBUS(int TimeWait, out byte[] Data)
        {
            byte[] _buffer = new byte[0];
            TimeOut = 0xFF;
            Array.Resize(ref DataBuffer, 1);
            Array.Resize(ref _buffer, 1);
            DataReceived = false;
            Data = null;

            WatchdogTimer.AutoReset = true;
            WatchdogTimer.Interval = TimeWait;
            // Removing before adding keeps exactly one timer subscription.
            WatchdogTimer.Elapsed -= new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Elapsed += new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Start();
            _serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);


            // Busy-wait until the handler captures a chunk or the timer zeroes TimeOut.
            while (!DataReceived)
            {
                if (TimeOut == 0)
                {
                    WatchdogTimer.Stop();
                    return _err(0x06);
                }
            }
            WatchdogTimer.Stop();



            try
            {
                int len = 0;
                // Same unescaping as the VTP reader; a trailing lone 0xDB throws and yields 0x09.
                for (int i = 0; i < DataBuffer.Length; i++)
                {

                    len++;
                    Array.Resize(ref _buffer, len);
                    if (DataBuffer[i] == 0xDB)
                    {

                        switch (DataBuffer[i + 1])
                        {
                            case 0xDC:
                                {
                                    _buffer[len - 1] = 0xC0;
                                    i++;
                                }
                                break;
                            case 0xDD:
                                {
                                    _buffer[len - 1] = 0xDB;
                                    i++;
                                }
                                break;
                            case 0xDE:
                                {
                                    _buffer[len - 1] = 0xC1;
                                    i++;
                                }
                                break;
                        }
                    }
                    else
                    {
                        _buffer[len - 1] = DataBuffer[i];
                    }
                }

                DataBuffer = _buffer;

                // Layout after unescaping: [0] 0xC0, [1..2] D3 D3, [3] not checked, [4] device
                // error code, [5..Length-3] payload, [Length-2] checksum, [Length-1] 0xC1.
                if (DataBuffer[0] != 0xC0)
                {
                    return _err(0x01);
                }

                if (DataBuffer[DataBuffer.Length - 1] != 0xC1)
                {
                    return _err(0x02);
                }

                // Replies carry the same two-byte title as requests.
                if (DataBuffer[1] != TitleToModemMODBUS[0] || 
                    DataBuffer[2] != TitleToModemMODBUS[1])
                {
                    return _err(0x03);
                }

                //CRC
                byte[] FrameData = new byte[DataBuffer.Length - 3];
                // The checksum covers bytes 1 to Length-3, everything between the start delimiter
                // and the checksum byte.
                for (int i = 1; i < DataBuffer.Length - 2; i++)
                {
                    FrameData[i - 1] = DataBuffer[i];
                }
                byte CRC = DataBuffer[DataBuffer.Length - 2];
                
                if (CalcCRCmodbus(FrameData) != CRC)
                {
                    return _err(0x05);
                }

                //Code Error
                if (DataBuffer[4] != 0x00)
                {
                    // A nonzero device code is translated and returned instead of a payload;
                    // unlisted codes become 0x01.
                    switch (DataBuffer[4])
                    {
                        case 0x01: DataBuffer[4] = 0x0B; break;
                        case 0x02: DataBuffer[4] = 0x0C; break;
                        case 0x03: DataBuffer[4] = 0x0A; break;
                        case 0x08: DataBuffer[4] = 0x0D; break;
                        case 0x16: DataBuffer[4] = 0x0E; break;
                        case 0x17: DataBuffer[4] = 0x0F; break;
                        case 0x18: DataBuffer[4] = 0x10; break;
                        case 0x19: DataBuffer[4] = 0x11; break;
                        case 0x20: DataBuffer[4] = 0x12; break;
                        case 0x21: DataBuffer[4] = 0x13; break;
                        case 0x22: DataBuffer[4] = 0x14; break;
                        case 0x32: DataBuffer[4] = 0x15; break;
                        case 0x11: DataBuffer[4] = 0x19; break;
                        case 0x12: DataBuffer[4] = 0x1A; break;
                        case 0x13: DataBuffer[4] = 0x1B; break;
                        case 0x14: DataBuffer[4] = 0x1C; break;
                        default: DataBuffer[4] = 0x01; break;
                    }
                    return _err(DataBuffer[4]);
                }
            }
            catch
            {
                return _err(0x09);
            }

            try
            {
                // Seven framing bytes are left out (delimiters, title, byte 3, error code,
                // checksum), so a 10-byte frame gives a 3-byte payload.
                Array.Resize(ref Data, DataBuffer.Length - 7);
                for (int i = 5; i < DataBuffer.Length - 2; i++)
                {
                    Data[i - 5] = DataBuffer[i];
                }
            }
            catch
            {
                return _err(0x08);
            }
            return _err(0x00);
        }
        #endregion
        #endregion

        /// <summary>
        /// Runs on a timer thread; with AutoReset on, it fires every TimeWait ms until the reader
        /// stops the timer.
        /// </summary>
        private void TimeOutAction(Object sender, ElapsedEventArgs e)
        {
            TimeOut = 0;
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            int BytesToRead;

            try
            {
                BytesToRead = _serialPort.BytesToRead;
            }
            catch
            {
               return; 
            }


            // Runs on the port's event thread. With fewer than 5 bytes buffered it does nothing
            // and waits for a later event. Otherwise it sleeps 35 ms so the rest of the frame can
            // arrive, then reads everything buffered as one chunk.
            if (BytesToRead >= 5)
            {
                byte[] received = null;                             // null, если порт не прочитан: чтение вернёт ошибку
                try
                {
                    Thread.Sleep(35);
                    BytesToRead = _serialPort.BytesToRead;
                    received = new byte[BytesToRead];
                    _serialPort.Read(received, 0, BytesToRead);
                }
                catch
                {
                    received = null;
                }
                if (!DataReceived) DataBuffer = received;           // разбираемый кадр не заменяется
                DataReceived = true;
            };            
        }        
    }
}
