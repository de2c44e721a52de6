/*
 * Checks that two message senders deliver depth values to a TCP server on the loopback address,
 * port 80, as decimal text ending in a newline, and only while sending is switched on. Each test
 * listens itself and turns sending on through the sender's toggle. In finally it turns sending
 * off, disconnects and stops listening, since the senders are shared singletons. Accept and
 * Receive use 5 s limits, so a connection or message that never arrives fails the test instead of
 * hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Viewer_D2.Models;
using Xunit;

namespace Viewer_D2.Tests
{
    public class MsgQueueSenderTests
    {
        /// <summary>
        /// Waits up to 5 s for the sender to connect and sets a 5 s read timeout, so Receive can't
        /// block forever.
        /// </summary>
        private static TcpClient Accept(TcpListener listener)
        {
            Task<TcpClient> accepting = listener.AcceptTcpClientAsync();
            Assert.True(accepting.Wait(5000));
            accepting.Result.GetStream().ReadTimeout = 5000;
            return accepting.Result;
        }

        // Text that the server reads, until it ends with the given text
        private static string Receive(TcpClient server_side, string ending)
        {
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[64];
            int count;
            // Reads in 64-byte pieces until the text ends with the expected ending or the peer
            // closes the stream (Read returns 0).
            while (!received.ToString().EndsWith(ending) && (count = server_side.GetStream().Read(buffer, 0, buffer.Length)) > 0)
            {
                received.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            return received.ToString();
        }

        [Fact]
        public void Distance_ReachesLocalServer_OnlyWhileSendingIsOn()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 80);
            listener.Start();
            // Starts from sending switched off, whatever an earlier test left.
            MsgQueue_Sender.Instance.ResetEnableSendMessageStatus();

            try
            {
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(999);
                Thread.Sleep(300);
                // With sending off no connection is attempted, so nothing is pending on the
                // listener.
                Assert.False(listener.Pending());

                MsgQueue_Sender.Instance.ToggleEnableSendMessage2D();
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(1234);

                using TcpClient server_side = Accept(listener);
                Assert.Equal("1234\n", Receive(server_side, "\n"));

                // values in sequence stay apart
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(1240);
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(1250);
                Assert.Equal("1240\n1250\n", Receive(server_side, "1250\n"));

                MsgQueue_Sender.Instance.ToggleEnableSendMessage2D();
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(5678);
                Thread.Sleep(300);
                // After the second toggle, 5678 must not reach the open connection.
                Assert.Equal(0, server_side.Available);
            }
            finally
            {
                MsgQueue_Sender.Instance.ResetEnableSendMessageStatus();
                MsgQueue_Sender.Instance.DisconnectIPC();
                listener.Stop();
            }
        }

        [Fact]
        public void MsgQueueSender_KeepsValuesInSequenceApart()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 80);
            listener.Start();
            // One toggle switches 3D sending on, and the reset in finally switches it off again.
            MsgQueueSender.Instance.ToggleEnableSocketSend3D();

            try
            {
                MsgQueueSender.Instance.SendDepthDataIfEnabled3D(1234);
                using TcpClient server_side = Accept(listener);
                // This gives the first value time to arrive. Receive below still reads it first,
                // which is why the check uses EndsWith rather than Equal.
                Thread.Sleep(300);

                MsgQueueSender.Instance.SendDepthDataIfEnabled3D(1240);
                MsgQueueSender.Instance.SendDepthDataIfEnabled3D(1250);
                Assert.EndsWith("1240\n1250\n", Receive(server_side, "1250\n"));
            }
            finally
            {
                MsgQueueSender.Instance.ResetEnableSocketStatus();
                MsgQueueSender.Instance.DisconnectIPC();
                listener.Stop();
            }
        }
    }
}
