/*
 * Serves DNS over TCP on port 53, with one IPv4 listener and an optional IPv6 listener. Each
 * accepted connection reads a two-byte big-endian length and then that many message bytes,
 * possibly across several receives. The message goes to g.query.DoQuery, the answer is written
 * back, and the connection is closed. Per-connection state travels in a SocketObject passed as the
 * async state of every receive. Stop closes both listeners, after which re-posted accepts fail and
 * are swallowed.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Alnedex.DNS.Server.Network
{
    public class TcpSocket : MyAlnedex.IRunningAble, IDisposable
    {
        Common.GBC g;
        private Socket socketv4 = null;
        private Socket socketv6 = null;
        public TcpSocket(Common.GBC g) { this.g = g; }
        private void startsocket()
        {
            if (!SmString.StringToBool(g.configure.server_net_tcp)) { g.onOutputText("[tcp] dns tcp socket disabled...", 2); return; }

            socketv4 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint socketendv4 = new IPEndPoint(IPAddress.Any, 53);
            g.onOutputText("[tcp] tcp socket bind endpoint:" + socketendv4.ToString(), 1);
            // An IPv4 bind failure, such as port 53 already being in use, aborts the whole start,
            // so no IPv6 listener is tried. RunningState is still left as Running.
            try { socketv4.Bind(socketendv4); }
            catch (Exception ex) { g.onOutputText("[tcp] tcp socket bind error...(" + ex.Message + ")", -1); return; }

            socketv6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
            // IPv6Only keeps this socket from also claiming IPv4, so it can bind port 53 alongside
            // the IPv4 socket.
            socketv6.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
            IPEndPoint socketendv6 = new IPEndPoint(IPAddress.IPv6Any, 53);
            g.onOutputText("[tcp] tcp socket bind endpoint:" + socketendv6.ToString(), 1);
            // An IPv6 bind failure discards only the IPv6 socket, and serving continues over IPv4.
            try { socketv6.Bind(socketendv6); }
            catch (Exception ex) { g.onOutputText("[tcp] tcp socket bind error...(" + ex.Message + ")", -1); socketv6.Close(); socketv6 = null; }

            try
            {
                socketv4.Listen(100);
                startSocketSyncAccept(socketv4);
                g.onOutputText("[tcp] tcp socket listen up..." + socketendv4.ToString(), 1);
            }
            catch (Exception ex) { g.onOutputText("[tcp] tcp socket(" + socketendv4.ToString() + ") listen error..." + ex.Message, -1); }

            if (socketv6 != null)
            try
            {
                socketv6.Listen(100);
                startSocketSyncAccept(socketv6);
                g.onOutputText("[tcp] tcp socket listen up..." + socketendv6.ToString(), 1);
            }
            catch (Exception ex) { g.onOutputText("[tcp] tcp socket(" + socketendv6.ToString() + ") listen error..." + ex.Message, -1); }
        }
        private void startSocketSyncAccept(Socket socket)
        {
            // Errors, such as calling this on a listener already closed by Stop, are swallowed,
            // which ends that listener's accept loop.
            try { socket.BeginAccept(acceptAsyncCallBack, socket); }
            catch { }
        }
        private void acceptAsyncCallBack(IAsyncResult ia)
        {
            try
            {
                Socket listenSocket = ia.AsyncState as Socket;
                // The next accept is posted before EndAccept, so the listener keeps accepting even
                // when this connection fails.
                startSocketSyncAccept(listenSocket);
                try
                {
                    Socket clientSocket = listenSocket.EndAccept(ia);
                    // Each connection gets its own 512-byte receive buffer; longer messages arrive
                    // over several receives.
                    SocketObject so = new SocketObject(new byte[512], listenSocket.AddressFamily);
                    so.Socket = clientSocket;
                    so.EndPoint = clientSocket.RemoteEndPoint;
                    clientSocket.BeginReceive(so.Buffer, 0, so.Buffer.Length, SocketFlags.None, recvAsyncCallBack, so);
                }
                catch { }
            }
            catch { }
        }
        private void recvAsyncCallBack(IAsyncResult ia)
        {
            SocketObject so = ia.AsyncState as SocketObject;
            try
            {
                int recvc = so.Socket.EndReceive(ia);

                if (recvc <= 0) { so.Socket.Close(); return; }
                if (so.NeedRecv == 0)
                {
                    if (recvc < 2) { so.Socket.Close(); return; }
                    // The length prefix is big-endian, so its two bytes are swapped for
                    // BitConverter on a little-endian host; for example, 0x01 0x2C gives 300. It
                    // is read only from the first chunk. A length above 32767 comes out negative
                    // here and is restored by the ushort cast below.
                    so.NeedRecv = BitConverter.ToInt16(new byte[] { so.Buffer[1], so.Buffer[0] }, 0);
                }
                Alnedex.Memory.Memory.MemCat(ref so.ReceivedData, ref so.Buffer, 0, recvc);

                int msgLength = (ushort)so.NeedRecv;
                // A zero length prefix closes the connection without running a query.
                if (msgLength == 0) { so.Socket.Close(); return; }

                // ReceivedData includes the two prefix bytes, hence msgLength + 2. Until that many
                // bytes have arrived, another receive is posted with the same SocketObject.
                if (so.ReceivedData.Count < msgLength + 2)
                { so.Socket.BeginReceive(so.Buffer, 0, so.Buffer.Length, SocketFlags.None, recvAsyncCallBack, so); return; }

                so.Buffer = (byte[])so.ReceivedData.ToArray(typeof(byte));
                byte[] rawdata = new byte[msgLength];
                // Only the message after the prefix goes to DoQuery; any bytes past msgLength are
                // dropped.
                Array.Copy(so.Buffer, 2, rawdata, 0, msgLength);
                byte[] answerdata = null;
                if (recvc != 0)
                {
                    // The three false flags mean no truncation, no authority and not UDP. An
                    // exception is logged and leaves answerdata null, so nothing is sent.
                    try { answerdata = g.query.DoQuery(rawdata, false, false, false, ((IPEndPoint)so.EndPoint).Address); }
                    catch (Exception ex) { g.onOutputText(ex.ToString(), -1); }

                    if (answerdata != null && answerdata.Length != 0)
                    {
                        try
                        { so.Socket.Send(answerdata, SocketFlags.None); }
                        catch (Exception ex) { g.onOutputText(ex.ToString(), -1); }
                    }
                }
                // Each connection serves one query: the socket closes after the reply or after any
                // failure.
                so.Socket.Close();
            }
            catch { so.Socket.Close(); }
        }
        private void sendAsyncCallBack(IAsyncResult ia)
        {

        }
        /// <summary>
        /// Each listener is closed and nulled in its own try, so a failure on one does not stop the
        /// other from closing.
        /// </summary>
        private void shutdownsocket()
        {
            try
            {
                if (socketv4 != null)
                {
                    g.onOutputText("shutdown TCP socket over IPv4...", 1);
                    socketv4.Close();
                    socketv4 = null;
                }
            }
            catch { }

            try
            {
                if (socketv6 != null)
                {
                    g.onOutputText("shutdown TCP socket over IPv6...", 1);
                    socketv6.Close();
                    socketv6 = null;
                }
            }
            catch { }
        }
        private void setoptsocket(ref Socket socket)
        {
            try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.KeepAlive, 5000); }
            catch { }
        }
        #region IRunningAble 成员

        public bool Resume()
        {
            return false;
        }

        private MyAlnedex.RunningState _runningState = MyAlnedex.RunningState.Ended;
        public MyAlnedex.RunningState RunningState
        {
            get { return _runningState; }
            private set { _runningState = value; }
        }

        /// <summary>
        /// RunningState is set before sockets are opened, so Start returns true even when
        /// startsocket fails or TCP is disabled.
        /// </summary>
        public bool Start()
        {
            if (RunningState == MyAlnedex.RunningState.Running) return false;
            RunningState = MyAlnedex.RunningState.Running;
            startsocket();
            return true;
        }

        public void StartA()
        {
            Start();
        }

        public bool Stop()
        {
            if (RunningState == MyAlnedex.RunningState.Ended) return false;
            RunningState = MyAlnedex.RunningState.Ended;
            shutdownsocket();
            return true;
        }

        public bool Suspend()
        {
            return false;
        }

        #endregion

        #region IDisposable 成员

        public void Dispose()
        {
            // When already ended, Stop returns false and closes nothing.
            Stop();
            socketv4 = null;
        }

        #endregion
    }
}
