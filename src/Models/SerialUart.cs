/*
 * Owns the one serial link to the sensor: opening and closing it, reading raw bytes and sending
 * command packets with an XOR checksum. Instance gives one lazily created object whose SerialPort
 * serves every call. Closing goes through SendStopCommand, which resets DistanceProcessor's state
 * even when the port is closed.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;

namespace Viewer_D2.Models
{
    class SerialUart
    {
        public static SerialUart Instance { get { return generic_lazy.Value; } }

        private static readonly Lazy<SerialUart> generic_lazy = new Lazy<SerialUart>(() => new SerialUart());

        private readonly SerialPort _serial_port = new SerialPort();

        public SerialUart()
        {

        }

        /// <summary>
        /// Acts as a toggle: an already open port is closed instead. Otherwise the port is
        /// configured as 8N1 with no handshake, opened, and both buffers are cleared. Failures are
        /// logged and swallowed, so callers check IsOpened.
        /// </summary>
        public void OpenSerialPort(string _port_number, string _baudrate_value)
        {
            try
            {
                if (_serial_port.IsOpen)
                {
                    CloseSerialPort();
                }
                else
                {
                    _serial_port.PortName = _port_number;
                    _serial_port.BaudRate = Convert.ToInt32(DataConverter.ExtractSignedDigit(_baudrate_value));
                    _serial_port.DataBits = 8;
                    _serial_port.StopBits = StopBits.One;
                    _serial_port.Parity = Parity.None;
                    _serial_port.Handshake = Handshake.None;
                    _serial_port.ReadBufferSize = 576000;

                    _serial_port.DtrEnable = false;
                    _serial_port.RtsEnable = false;

                    _serial_port.Open();
                    _serial_port.DiscardInBuffer();
                    _serial_port.DiscardOutBuffer();
                }
            }
            catch (Exception err)
            {
                Debug.WriteLine("Error (PortConnection) ==> " + err.Message + "\n" + err.StackTrace);
                Logger.SaveErrorLog(err);
            }
        }

        public bool IsOpened()
        {
            if (_serial_port.IsOpen)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void CloseSerialPort()
        {
            if (_serial_port.IsOpen)
            {
                try
                {
                    // The port is closed and disposed even if the stop command throws; that
                    // exception still reaches the caller.
                    SendStopCommand();
                }
                finally
                {
                    _serial_port.Close();
                    _serial_port.Dispose();
                }
            }
        }

        public void SendStopCommand()
        {
            if (_serial_port.IsOpen)
            {
                TransferPacketCommand(D2_Const.STOP_SEND);
                _serial_port.BaseStream.Flush();
                _serial_port.DiscardInBuffer();
                _serial_port.DiscardOutBuffer();
            }

            DistanceProcessor.InitDataControl();
        }

        /// <summary>
        /// Returns the count of bytes actually read, which may be fewer than the buffer length.
        /// </summary>
        public int GetPacketLength(byte[] _received_packet)
        {
            return _serial_port.Read(_received_packet, 0, _received_packet.Length);
        }

        /// <summary>
        /// Writes the XOR of bytes 3 through the second-to-last into the last byte of the caller's
        /// array, then sends it; 0x01, 0x02 and 0x04 there give 0x07.
        /// </summary>
        public void TransferPacketCommand(byte[] _command_buffer)
        {
            byte checksum = 0x0;

            for (byte i = 3; i < (_command_buffer.Length - 1); ++i)
            {
                checksum ^= _command_buffer[i];
            }

            _command_buffer[_command_buffer.Length - 1] = checksum;

            _serial_port.Write(_command_buffer, 0, _command_buffer.Length);
            _serial_port.BaseStream.Flush();
        }
    }
}
