/*
 * Sends depth values to a local TCP listener as newline-terminated decimal text, one value per
 * write. A single instance owns the connection, and each send connects first if needed. Separate
 * 2D and 3D switches decide whether a value is forwarded at all. A failed write closes and drops
 * the client, so the next send opens a new one.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Viewer_D2.Models
{
    public class MsgQueueSender
    {
        private TcpClient _tcp_client = null;
        private NetworkStream _network_stream = null;

        /// <summary>
        /// Stays true while ConnectAsync is pending, so a second call returns at once instead of
        /// starting another connect on the same client.
        /// </summary>
        private bool _isAttemptingConnection = false;
        private bool _enableSendSocket2D = false;
        private bool _enableSendSocket3D = false;

        private readonly string IP_ADDRESS = "localhost";

        private static readonly Lazy<MsgQueueSender> generic_lazy = new Lazy<MsgQueueSender>(() => new MsgQueueSender());

        #region [Declare Property]
        public static MsgQueueSender Instance
        {
            get { return generic_lazy.Value; }
        }
        #endregion

        #region [Declare Method]

        public async Task ConnectAsyncIPC()
        {
            if (_isAttemptingConnection)
            {
                return;
            }

            _isAttemptingConnection = true;
            if (_tcp_client == null)
            {
                _tcp_client = new TcpClient();
            }
            try
            {
                // A failed connect is only logged. The client object stays, and a later send tries
                // again because Connected is false and no attempt is pending.
                await _tcp_client.ConnectAsync(IP_ADDRESS, 80);
                _network_stream = _tcp_client.GetStream();
            }
            catch(Exception ex)
            {
                Debug.WriteLine("Failed to connect : " + ex.ToString());
            }
            finally
            {
                _isAttemptingConnection = false;
            }
        }
        /// <summary>
        /// Nulling both fields lets the next send create a fresh TcpClient.
        /// </summary>
        public void DisconnectIPC()
        {
            if (_network_stream != null)
            {
                _network_stream.Close();
                _network_stream = null;
            }
            if (_tcp_client != null)
            {
                _tcp_client.Close();
                _tcp_client = null;
            }
        }
        public void SendDepthDataIfEnabled2D(int depth_data)
        {
            if (_enableSendSocket2D)
            {
                SendDepthDataBySocket(depth_data);
            }
        }
        public void SendDepthDataIfEnabled3D(int depth_data)
        {
            if (_enableSendSocket3D)
            {
                SendDepthDataBySocket(depth_data);
            }
        }
        public void ToggleEnableSocketSend2D()
        {
            _enableSendSocket2D = !_enableSendSocket2D;
        }
        public void ToggleEnableSocketSend3D()
        {
            _enableSendSocket3D = !_enableSendSocket3D;
        }
        public void ResetEnableSocketStatus()
        {
            _enableSendSocket2D = false;
            _enableSendSocket3D = false;
        }
        /// <summary>
        /// Declared async void, so callers cannot await it, and all errors are handled inside. If a
        /// connect from another call is still pending, the second check returns and this value is
        /// dropped. A value of 1234 goes out as the five UTF-8 bytes of "1234\n".
        /// </summary>
        private async void SendDepthDataBySocket(int distance_value)
        {
            // Check Connection Status.
            if (_tcp_client == null || (_tcp_client.Connected == false && _isAttemptingConnection == false))
            {
                await ConnectAsyncIPC();
            }
            if (_tcp_client == null || _tcp_client.Connected == false)
            {
                Debug.WriteLine("Client Not Connected with Server");
                return;
            }

            try
            {
                string message = distance_value.ToString() + "\n";
                byte[] sendByte = Encoding.UTF8.GetBytes(message);
                await _network_stream.WriteAsync(sendByte, 0, sendByte.Length);
                Debug.WriteLine($"[SEND MESSAGE] : {message}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error happend to send message queue : " + ex.ToString());
                DisconnectIPC();
            }
        }
        #endregion
    }
}
