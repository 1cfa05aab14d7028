/*
 * Serves DNS over UDP port 53 on each address the local host name resolves to, plus the IPv4 and
 * IPv6 loopback addresses. Start binds one socket per address and begins an asynchronous receive
 * on each. Every completed receive immediately starts the next one. Packets whose first three
 * bytes are zero go to the event manager as commands. All other packets go to the query engine,
 * and any non-empty reply is sent back to the sender. Stop closes every socket that was created,
 * and the running state makes repeated Start or Stop calls return false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using Alnedex.Specialized;
using Alnedex.MyAlnedex;
using Alnedex.DNS.Server.Common;

namespace Alnedex.DNS.Server.Network
{
    public class UdpSocket: IRunningAble, IDisposable
    {
        private GBC g = null;
        private ArrayList sockets = new ArrayList();
        private RunningState _runningState = RunningState.Stoping;

        public UdpSocket(GBC _g)
        {
            g = _g;
        }

        private void startsocket()
        {
            // When UDP is disabled this returns without binding, but Start has already set the
            // state to Starting.
            bool udpsocket_enabled = SmString.StringToBool(g.configure.server_net_udp);
            if (!udpsocket_enabled)
            { g.onOutputText("dns udp socket disabled...", 2); return; }

            IPAddress[] ips = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            // Two extra slots hold the loopback addresses; for example, three host addresses give
            // five entries, with the loopbacks at indices 3 and 4.
            IPAddress[] _ips = new IPAddress[ips.Length + 2];
            Array.Copy(ips, _ips, ips.Length);
            _ips[_ips.Length - 2] = IPAddress.Parse("127.0.0.1");
            _ips[_ips.Length - 1] = IPAddress.Parse("::1");

            foreach (IPAddress ip in _ips)
            {
                try
                {
                    AddressFamily af = ip.AddressFamily;
                    Socket socket = new Socket(af,SocketType.Dgram, ProtocolType.Udp);
                    // The socket is listed before options and bind, so Stop also closes sockets
                    // whose bind failed.
                    sockets.Add(socket);
                    setoptsocket(ref socket);
                    IPEndPoint ipendpoint = new IPEndPoint(ip, 53);

                    socket.Bind(ipendpoint);
                    g.onOutputText("[udp] udp socket bind endpoint..." + ipendpoint.ToString(), 1);
                    startSocketAsyncRecv(socket, af);
                }
                catch (Exception ex)
                {
                    // A failed address is logged and the loop moves on to the next one.
                    g.onOutputText("[udp] udp socket(" + ip.ToString() + ") bind error...(" + ex.Message + ")", -1); continue;
                }
            }

        }
        private void startSocketAsyncRecv(Socket socket, AddressFamily af)
        {
            // Each receive gets a fresh 1024-byte buffer and its own state object, so overlapping
            // callbacks never share a buffer or sender endpoint.
            SocketObject so = new SocketObject(new byte[1024], af);
            so.Socket = socket;
            try
            {
                // Exceptions are swallowed; once the socket is closed this throws, and that ends
                // the receive chain for the socket.
                socket.BeginReceiveFrom(so.Buffer, 0, so.Buffer.Length, SocketFlags.None, ref so.EndPoint, new AsyncCallback(recvAsyncCallBack), so);
            }
            catch { }
        }
        private void recvAsyncCallBack(IAsyncResult iar)
        {
            int data_length = 0; byte[] sendData = null;
            SocketObject so = iar.AsyncState as SocketObject;
            Socket sock = so.Socket;
            try
            {
                // EndReceiveFrom writes the sender into so.EndPoint; on failure data_length stays
                // 0.
                data_length = sock.EndReceiveFrom(iar, ref so.EndPoint);
            }
            catch
            { }
            // The next receive is started before handling this packet, even after a failed
            // receive, so one bad datagram does not stop listening.
            startSocketAsyncRecv(sock, so.AF);
            if (data_length == 0) return;

            if (so.Buffer[0] == 0 && so.Buffer[1] == 0 && so.Buffer[2] == 0)
            { g.eventManager.ReceiveCmdFromNetwork(so, data_length); return; }
            {
                if (data_length != 0)
                {
                    try
                    {
                        // Query exceptions are logged and leave sendData null, so no reply is
                        // sent.
                        sendData = g.query.DoQuery(so.Buffer, false, false, true, ((IPEndPoint)so.EndPoint).Address);
                    }
                    catch (Exception ex)
                    { g.onOutputText(ex.ToString(), -1); }
                    if (sendData != null && sendData.Length != 0)
                    {
                        try
                        {
                            // The reply goes to the sender endpoint captured by EndReceiveFrom.
                            sock.SendTo(sendData, so.EndPoint);
                        }
                        catch (Exception ex)
                        { g.onOutputText(ex.Message, -1); }
                    }
                }
            }


        }
        private void shutdownsocket()
        {
            // Close errors are ignored, and the list is not cleared, so a later Start adds new
            // sockets beside the closed ones.
            foreach (Socket socket in sockets)
            {
                try
                {
                    if (socket != null)
                    {
                        g.onOutputText("shutdown UDP socket...", 1);
                        socket.Close();
                    }
                }
                catch
                {
                }
            }
        }
        private void startSocketRecvSync()
        {

        }
        private void setoptsocket(ref Socket socket)
        {
            try
            {
                uint IOC_IN = 0x80000000;
                uint IOC_VENDOR = 0x18000000;
                // This evaluates to 0x9800000C, the Winsock SIO_UDP_CONNRESET control code.
                uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;

                // Passing false turns off reporting of ICMP port-unreachable as a connection reset
                // on later receives; where unsupported, the exception is ignored.
                socket.IOControl((int)SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
            }
            catch { }
        }
        public bool Resume() { return false; }
        public RunningState RunningState
        {
            get
            {
                return _runningState;
            }
            private set
            {
                _runningState = value;
            }
        }

        public bool Start()
        {
            // Only an existing Starting state blocks a restart, because the initial state is
            // Stoping.
            if (_runningState == RunningState.Starting) return false;
            _runningState = RunningState.Starting;
            startsocket();
            return true;
        }

        public void StartA()
        {
            Start();
        }

        public bool Stop()
        {
            // Calling Stop before any Start returns false, because the state starts as Stoping.
            if (_runningState == RunningState.Stoping) return false;
            _runningState = RunningState.Stoping;
            shutdownsocket();
            return true;
        }

        public bool Suspend() { return false; }

        public void Dispose()
        {
            Stop();
        }
    }

    public class SocketObject
    {
        public Socket Socket;
        public byte[] Buffer;
        public AddressFamily AF = AddressFamily.InterNetwork;
        public EndPoint EndPoint = null;
        public ArrayList ReceivedData = new ArrayList();
        public int NeedRecv = 0;
        public SocketObject(byte[] buffer, AddressFamily af)
        {
            AF = af;
            // BeginReceiveFrom needs a wildcard endpoint of the socket's family; any other family
            // leaves EndPoint null.
            if (af == AddressFamily.InterNetwork) EndPoint = new IPEndPoint(IPAddress.Any, 0);
            else if (af == AddressFamily.InterNetworkV6) EndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
            Buffer = buffer;
        }
    }
}
