using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ISP
{
    /// <summary>
    /// Talks to a controller's serial bootloader at 115200 8N1.
    ///
    /// The wire: a request is 0x55, cmd, len, payload[len], sum, sum being the low byte of
    /// cmd + len + the payload's bytes. The answer is ACK 0x06 or NAK 0x15; to STATUS it is
    /// 0x06, state (0 idle, 1 busy, 2 error), percent. Commands: 0x01 CONNECT [target],
    /// 0x02 ERASE, 0x03 STATUS, 0x04 WRITE [address, 4 bytes little-endian; data],
    /// 0x05 RESET [target]. Targets: 0 main controller, 1 touch panel, 2 HUD.
    /// </summary>
    public class ISPHost
    {
        private const byte SYNC = 0x55;
        private const byte ACK = 0x06;
        private const byte CMD_CONNECT = 0x01;
        private const byte CMD_ERASE = 0x02;
        private const byte CMD_STATUS = 0x03;
        private const byte CMD_WRITE = 0x04;
        private const byte CMD_RESET = 0x05;
        private const byte STATE_IDLE = 0;
        private const byte STATE_BUSY = 1;
        private const byte TARGET_MAIN = 0;
        private const byte TARGET_TP = 1;
        private const byte TARGET_HUD = 2;
        private const int BLOCK_SIZE = 128;

        private SerialPort _port;

        public event OnProgressEventHandler OnProgress;

        public bool ConnectDevice(string port)
        {
            return Connect(port, TARGET_MAIN);
        }

        public bool ConnectDevice4TP(string port)
        {
            return Connect(port, TARGET_TP);
        }

        public bool ConnectDevice4HUD(string port)
        {
            return Connect(port, TARGET_HUD);
        }

        public void DisconnectDevice()
        {
            if (_port != null && _port.IsOpen)
            {
                _port.Close();
            }
        }

        public bool McuReset()
        {
            return TryRequest(CMD_RESET, TARGET_MAIN);
        }

        public bool HudMcuReset()
        {
            return TryRequest(CMD_RESET, TARGET_HUD);
        }

        /// <summary>
        /// Erases the controller and writes the image on a background thread, raising OnProgress
        /// for each step. A failure stops it with MSG_ERROR while erasing and PROGRAM_ERROR while
        /// writing.
        /// </summary>
        public void Update(HexFile hexFile)
        {
            Thread thread = new Thread(delegate() { Flash(hexFile); });
            thread.IsBackground = true;
            thread.Start();
        }

        private void Flash(HexFile hexFile)
        {
            ISP_Message error = ISP_Message.MSG_ERROR;
            string step = "Erase Chip";
            try
            {
                Raise(ISP_Message.NONE, 0, "");
                Request(CMD_ERASE, new byte[0], 0);
                while (true)
                {
                    Thread.Sleep(100);
                    byte[] status = Request(CMD_STATUS, new byte[0], 2);
                    if (status[0] == STATE_IDLE)
                    {
                        break;
                    }
                    if (status[0] != STATE_BUSY)
                    {
                        throw new IOException("device error");
                    }
                    Raise(ISP_Message.MSG_BUSY, status[1], "");
                }
                Raise(ISP_Message.MSG_IDLE, 100, "");

                error = ISP_Message.PROGRAM_ERROR;
                Raise(ISP_Message.PROGRAM_NONE, 0, "");
                byte[] data = hexFile.Data;
                for (int offset = 0; offset < data.Length; offset += BLOCK_SIZE)
                {
                    int count = Math.Min(BLOCK_SIZE, data.Length - offset);
                    uint address = hexFile.StartAddress + (uint)offset;
                    step = String.Format("Write Program at 0x{0:X8}", address);
                    byte[] payload = new byte[4 + count];
                    BitConverter.GetBytes(address).CopyTo(payload, 0);
                    Array.Copy(data, offset, payload, 4, count);
                    Request(CMD_WRITE, payload, 0);
                    Raise(ISP_Message.PROGRAM_BUSY, (int)((offset + count) * 100L / data.Length), "");
                }
                Raise(ISP_Message.PROGRAM_IDLE, 100, "");
                Raise(ISP_Message.MSG_UPDATE_SUCCESS, 100, "");
            }
            catch (TimeoutException)
            {
                Raise(error, 0, step + " failed: no answer");
            }
            catch (IOException ex)
            {
                Raise(error, 0, step + " failed: " + ex.Message);
            }
        }

        private void Raise(ISP_Message command, int progressValue, string messageText)
        {
            OnProgressEventHandler handler = OnProgress;
            if (handler != null)
            {
                handler(this, new OnProgressEventArgs(command, progressValue, messageText));
            }
        }

        private bool Connect(string portName, byte target)
        {
            DisconnectDevice();
            _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            _port.ReadTimeout = 1000;
            try
            {
                _port.Open();
            }
            catch (Exception)
            {
                return false;
            }
            if (TryRequest(CMD_CONNECT, target))
            {
                return true;
            }
            DisconnectDevice();
            return false;
        }

        private bool TryRequest(byte command, params byte[] payload)
        {
            try
            {
                Request(command, payload, 0);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one request and gives the answer's bytes after the ACK. Throws IOException when
        /// the port is closed or the device refuses, TimeoutException when it does not answer
        /// within a second.
        /// </summary>
        private byte[] Request(byte command, byte[] payload, int answerLength)
        {
            if (_port == null || !_port.IsOpen)
            {
                throw new IOException("no device connected");
            }

            byte[] frame = new byte[payload.Length + 4];
            frame[0] = SYNC;
            frame[1] = command;
            frame[2] = (byte)payload.Length;
            payload.CopyTo(frame, 3);
            byte sum = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                sum += frame[i];
            }
            frame[frame.Length - 1] = sum;
            _port.Write(frame, 0, frame.Length);

            if (_port.ReadByte() != ACK)
            {
                throw new IOException("refused");
            }
            byte[] answer = new byte[answerLength];
            for (int i = 0; i < answerLength; i++)
            {
                answer[i] = (byte)_port.ReadByte();
            }
            return answer;
        }
    }
}
