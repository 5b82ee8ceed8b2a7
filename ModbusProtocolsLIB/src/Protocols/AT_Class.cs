/*
 * Runs an AT-command exchange over a serial port. InitCOMPort configures and opens the port.
 * COMPortWrite sends an ASCII command, optionally followed by a carriage return. COMPortRead
 * blocks until the port's DataReceived handler has captured a reply or a watchdog timer fires. The
 * handler and the timer run on other threads and reach the blocked reader only through the
 * volatile DataReceived and TimeOut flags and the DataBuffer array. Methods report outcomes as
 * byte codes, 0 for success, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Timers;


namespace Protocols
{
    public class AT_Class
    {
        /// <summary>
        /// Static, so every AT_Class instance opens, writes and reads this one port; an InitCOMPort
        /// call on any instance closes and reconfigures it for all of them.
        /// </summary>
        private static SerialPort _serialPort = new SerialPort();
        /// <summary>
        /// Set to 0 by TimeOutAction on the timer thread and back to 0xFF at the start of each
        /// read; volatile so the reader's spin loop sees the change made on another thread.
        /// </summary>
        private volatile byte TimeOut = 0xFF;
        private volatile bool DataReceived = false;
        /// <summary>
        /// Raw bytes of the first chunk the handler captured after the current read began; shrunk
        /// to one byte at the start of each read.
        /// </summary>
        private byte[] DataBuffer;
        
        private System.Timers.Timer WatchdogTimer = new System.Timers.Timer();
        
        #region ============ СЛУЖЕБНЫЕ ПРОЦЕДУРЫ ============
        /// <summary>
        /// Returns its argument unchanged; every status code of the class leaves through it.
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
                // The pause after closing gives the port time to be released before it is
                // reconfigured and reopened.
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
                // Code 25 covers both a rejected setting and a failed open.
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
        
        public byte COMPortWrite(String Command, bool Termination)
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
            byte[] data = System.Text.Encoding.ASCII.GetBytes("\x0D");
            _serialPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Returns 0 on success, 0x06 when nothing arrives within TimeWait ms, 0x07 when the prompt
        /// or, with Confirm, the OK is missing, and 0xFF when parsing throws, for example on a null
        /// buffer from a failed port read or a reply too short for the index checks.
        /// </summary>
        public byte COMPortRead(int TimeWait, bool Confirm, ref string Data)
        {
            byte[] _buffer = new byte[0];
            TimeOut = 0xFF;
            // Resetting the buffer and the flag before waiting keeps a reply stored during an
            // earlier call from satisfying this one.
            Array.Resize(ref DataBuffer, 1);
            Array.Resize(ref _buffer, 1);
            DataReceived = false;
            Data = null;

            WatchdogTimer.AutoReset = true;
            WatchdogTimer.Interval = TimeWait;
            // Removing before adding leaves exactly one subscription, so repeated reads do not
            // stack handlers on the shared timer and port.
            WatchdogTimer.Elapsed -= new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Elapsed += new ElapsedEventHandler(TimeOutAction);
            WatchdogTimer.Start();
            _serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
 

            // Busy-waits on the calling thread and exits only when the handler sets DataReceived
            // or the timer sets TimeOut to 0.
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
                // Every byte except LF and CR is kept, so line breaks anywhere in the reply
                // vanish; "AB\r\nOK\r\n> " becomes "ABOK> ".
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
                // A reply passes when '>' is either the last or the second-to-last character, as
                // in "ABOK> ".
                if ((Data[Data.Length - 1] != '>') && (Data[Data.Length - 2] != '>'))
                {
                    return _err(0x07);
                }
                // Drops the two-character tail holding the prompt: "ABOK> " becomes "ABOK".
                Data = Data.Remove(Data.Length - 2, 2);
                if ((Confirm) && (Data[Data.Length - 1] != 'K' || Data[Data.Length - 2] != 'O'))
                {
                    return _err(0x07);
                }
                if (Confirm)
                {
                    // Four characters are cut from the end, the OK among them.
                    Data = Data.Remove(Data.Length - 4, 4);
                }
            }
            catch
            {
                return _err(0xFF);
            }
            return _err(0x00);
        }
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


            // With fewer than 5 bytes buffered, nothing is taken and a later event decides. Once 5
            // are there, the 35 ms pause lets the rest of the reply arrive so it is read as one
            // chunk.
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
        #endregion
    }
}
