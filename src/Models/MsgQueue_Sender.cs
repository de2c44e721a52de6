/*
 * Sends integer depth values as newline-terminated UTF-8 text over TCP to a server at localhost on
 * port 80, through one shared instance that Lazy creates on first access to Instance. Callers turn
 * 2D or 3D sending on with the toggle methods; ConvertDepthDataToMessageQueue forwards a value
 * only while either flag is set. SendMessageQueue connects on demand through ConnectAsyncIPC, then
 * writes to the stream. A failed write calls DisconnectIPC, which closes and nulls the stream and
 * the client, so the next send builds a fresh TcpClient. The isAttemptingConnection flag stops
 * overlapping calls from starting a second connect while one is pending.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Viewer_D2.Models
{
    public class MsgQueue_Sender
    {
        private TcpClient tcp_client;
        private NetworkStream network_stream;

        private const int SERVER_PORT = 80;
        readonly string IP_ADDRESS = "localhost"; //local IP Address
        /// <summary>
        /// Set for the length of a connect attempt and cleared in the finally block, so a failed
        /// attempt does not block later ones.
        /// </summary>
        private bool isAttemptingConnection = false;
        private bool enableSendMessage2D = false;
        private bool enableSendMessage3D = false;

        static readonly Lazy<MsgQueue_Sender> generic_lazy = new Lazy<MsgQueue_Sender>(() => new MsgQueue_Sender());

        public static MsgQueue_Sender Instance
        {
            get { return generic_lazy.Value; }
        }

        // Constructor
        public MsgQueue_Sender() { }

        // Establish Connection with the Server
        public async Task ConnectAsyncIPC()
        {
            // A call that arrives while a connect is pending returns at once without waiting, so
            // its caller still sees an unconnected client.
            if (isAttemptingConnection)
                return;

            isAttemptingConnection = true;
            if (tcp_client == null) tcp_client = new TcpClient();

            try
            {
                await tcp_client.ConnectAsync(IP_ADDRESS, SERVER_PORT);
                // The stream is assigned only after a successful connect.
                network_stream = tcp_client.GetStream();
            }
            catch (Exception error)
            {
                // The error is logged and swallowed, so callers must check tcp_client.Connected
                // themselves.
                Debug.WriteLine("Failed to connect : " + error.ToString());
            }
            finally
            {
                isAttemptingConnection = false;
            }
        }

        // Disconnect from Server
        public void DisconnectIPC()
        {
            if (network_stream != null)
            {
                // The stream is closed before the client that owns it, and both are nulled so the
                // next send reconnects from scratch.
                network_stream.Close();
                network_stream = null;
            }

            if (tcp_client != null)
            {
                tcp_client.Close();
                tcp_client = null;
            }
        }

        // Convert Depth Value into Message Queue Data
        public void ConvertDepthDataToMessageQueue(int _depth_data)
        {
            // Both flags lead to the same send; with both off, the value is dropped.
            if (enableSendMessage2D)
                SendMessageQueue(_depth_data);
            
            else if (enableSendMessage3D)
                SendMessageQueue(_depth_data);
        }

        // Toggle Enable Message Sender Status
        public void ToggleEnableSendMessage2D() { enableSendMessage2D = !enableSendMessage2D; }
        public void ToggleEnableSendMessage3D() { enableSendMessage3D = !enableSendMessage3D; }
        public void ResetEnableSendMessageStatus()
        {
            enableSendMessage2D = false;
            enableSendMessage3D = false;
        }

        // Send Depth Value to the Server
        private async void SendMessageQueue(int _distance_value)
        {
            if (tcp_client == null || (!tcp_client.Connected && !isAttemptingConnection))
                await ConnectAsyncIPC();

            // Checked again after connecting because ConnectAsyncIPC swallows failures and may
            // return early while another attempt is pending.
            if (tcp_client == null || !tcp_client.Connected)
            {
                System.Diagnostics.Debug.WriteLine("Client Not Connected with Server");
                return;
            }

            try
            {
                // For example, 1234 becomes "1234\n", which is the bytes 31 32 33 34 0A; the
                // newline separates consecutive values on the stream.
                string message = _distance_value.ToString() + "\n";
                byte[] data = Encoding.UTF8.GetBytes(message);

                // 비동기 전송
                await network_stream.WriteAsync(data, 0, data.Length);

                Debug.WriteLine("[SEND MESSAGE] : " + message);
            }
            catch (Exception error)
            {
                Debug.WriteLine("Error happend to send message queue : " + error.ToString());
                // Dropping the connection here makes the next call take the reconnect path above.
                DisconnectIPC(); 
            }
        }
    }
}
