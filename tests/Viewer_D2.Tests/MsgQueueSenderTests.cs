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
        [Fact]
        public void Distance_ReachesLocalServer_OnlyWhileSendingIsOn()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 80);
            listener.Start();
            MsgQueue_Sender.Instance.ResetEnableMSMQStatus();

            try
            {
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(999);
                Thread.Sleep(300);
                Assert.False(listener.Pending());

                MsgQueue_Sender.Instance.ToggleEnableSendMSMQ2D();
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(1234);

                Task<TcpClient> accepting = listener.AcceptTcpClientAsync();
                Assert.True(accepting.Wait(5000));
                using TcpClient server_side = accepting.Result;
                NetworkStream stream = server_side.GetStream();
                stream.ReadTimeout = 5000;
                byte[] received = new byte[16];
                Assert.Equal("1234", Encoding.UTF8.GetString(received, 0, stream.Read(received, 0, received.Length)));

                MsgQueue_Sender.Instance.ToggleEnableSendMSMQ2D();
                MsgQueue_Sender.Instance.ConvertDepthDataToMessageQueue(5678);
                Thread.Sleep(300);
                Assert.Equal(0, server_side.Available);
            }
            finally
            {
                MsgQueue_Sender.Instance.ResetEnableMSMQStatus();
                MsgQueue_Sender.Instance.DisconnectIPC();
                listener.Stop();
            }
        }
    }
}
