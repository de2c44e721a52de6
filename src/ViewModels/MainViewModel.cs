/*
 * Binds the port name and baud rate text. The connect command opens the serial port, sends the run
 * request and starts a background thread that keeps reading while the port stays open. Each
 * received byte goes to DistanceProcessor's parser. When the parser returns a nonzero header type,
 * ProcessPacket turns the buffered packet into 2D or 3D distance arrays and sets the matching
 * has-data flag.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Viewer_D2.Models;

namespace Viewer_D2.ViewModels
{
    // Connection to the sensor and the receive loop that hands its packets to DistanceProcessor
    public class MainViewModel : ViewModelBase
    {
        private string _port_name_text = "";
        /// <summary>
        /// The default baud rate is kept as text because OpenSerialPort takes it as a string.
        /// </summary>
        private string _baudrate_text = "3000000";

        private Thread _receive_packet_thread;

        private RelayCommand<object> _connect_command;

        public string PortName_Text
        {
            get
            {
                return _port_name_text;
            }
            set
            {
                _port_name_text = value;
                OnPropertyChanged("PortName_Text");
            }
        }

        public string Baudrate_Text
        {
            get
            {
                return _baudrate_text;
            }
            set
            {
                _baudrate_text = value;
                OnPropertyChanged("Baudrate_Text");
            }
        }

        public RelayCommand<object> ConnectCommand
        {
            get
            {
                // The command is created on first read and then reused, so every binding gets the
                // same instance.
                if (_connect_command == null)
                {
                    _connect_command = new RelayCommand<object>(ConnectButtonClicked);
                }
                return _connect_command;
            }
        }

        // Opens the port and sends the run request, or closes the port when it is open
        public void ConnectButtonClicked(object parameter)
        {
            // The IsOpened result after this call decides the branch: the run request and a new
            // receive thread, or a wait for the previous thread.
            SerialUart.Instance.OpenSerialPort(PortName_Text, Baudrate_Text);

            if (SerialUart.Instance.IsOpened())
            {
                SerialUart.Instance.TransferPacketCommand(D2_Const.RUN_DUAL_SEND);

                _receive_packet_thread = new Thread(ProcessReceivingPacket);
                // As a background thread, it does not keep the process alive if it is still
                // blocked in a read.
                _receive_packet_thread.IsBackground = true;
                _receive_packet_thread.Start();
            }
            else
            {
                // the receive loop ends with the closed port
                _receive_packet_thread?.Join();
            }
        }

        private void ProcessReceivingPacket()
        {
            // One 25000-byte buffer is reused for every read, and only the first packet_length
            // bytes returned by GetPacketLength are parsed.
            byte[] received_packet = new byte[25000];

            while (SerialUart.Instance.IsOpened())
            {
                try
                {
                    int packet_length = SerialUart.Instance.GetPacketLength(received_packet);

                    for (int i = 0; i < packet_length; ++i)
                    {
                        // Bytes go to the parser one at a time, together with the current packet
                        // buffer, and a nonzero result is taken as the header type of a finished
                        // packet.
                        byte packet_header_type = DistanceProcessor.RenvitraParser(DistanceProcessor.GetCurrentPacketData(), received_packet[i]);

                        if (packet_header_type != 0)
                        {
                            ProcessPacket(packet_header_type);
                        }
                    }
                }
                catch (Exception err)
                {
                    // The exception is logged and the while loop goes on, so a failed read stops
                    // reception only once the port is no longer open.
                    Debug.WriteLine("Error (ReceivePacket) ==> " + err.Message + "\n" + err.StackTrace);
                    Logger.SaveErrorLog(err);
                }
            }
        }

        private static void ProcessPacket(byte packet_header_type)
        {
            // A packet that arrives while the buffer is marked in use is dropped rather than
            // waited for.
            if (DistanceProcessor.IsBufferInUse())
            {
                return;
            }

            // The buffer is marked before it is read, so a second call sees IsBufferInUse and
            // returns early.
            DistanceProcessor.MarkBufferAsInUse();
            byte[] packet_data = DistanceProcessor.GetCurrentPacketData();
            DistanceProcessor.CheckBufferStatus(packet_data, packet_header_type);

            switch (packet_header_type)
            {
                case (byte)PACKET_TYPE_Const.DISTANCE_INFO_PACKET:
                    DistanceProcessor.GetDistanceArray2D(ref packet_data);
                    DistanceProcessor.hasDepthData2D = true;
                    break;
                case (byte)PACKET_TYPE_Const.DISTANCE_SELECTIVE_PACKET:
                    DistanceProcessor.GetDistanceArray3D(ref packet_data, false);
                    DistanceProcessor.hasDepthData3D = true;
                    break;
                case (byte)PACKET_TYPE_Const.DISTANCE_AMPLITUDE_INFO_PACKET:
                    DistanceProcessor.GetDistanceAndAmplitudeArray3D(ref packet_data, false);
                    DistanceProcessor.hasDepthAndAmplitudeData3D = true;
                    break;
                // Header types other than 1, 8 and 136 set no flag, but the buffer is still
                // released and its index toggled below.
                default: break;
            }

            DistanceProcessor.MarkBufferAsNotInUse();
            // The index changes only after the buffer has been released, and it also changes for
            // header types that matched no case.
            DistanceProcessor.ToggleBufferIndex();
        }
    }
}
