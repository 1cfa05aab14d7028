/*
 * Forwards raw DNS query bytes to an upstream resolver over a single UDP socket and returns the
 * reply. Start picks the upstream address and binds the socket. RecursionQuery needs Start to have
 * run first, because RDNSs is null until then.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace Alnedex.DNS.Server
{
    public class Recursion:MyAlnedex.IRunningAble
    {
        private Common.GBC g;
        private Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        IPEndPoint[] RDNSs = null;
        IPEndPoint LocalEndPoint = new IPEndPoint(IPAddress.Any, 0);//分配任意本地IP，随机端口

        /// <summary>
        /// In milliseconds. ReceiveFrom throws a SocketException when this passes with no reply,
        /// and RecursionQuery lets that exception propagate.
        /// </summary>
        int RecvTimeout = 10000;

        public Recursion(Common.GBC _g) { g = _g;}

        public byte[] RecursionQuery(byte[] rawData)
        {
            // The method returns from inside the loop, so only RDNSs[0] is queried. With an empty
            // list the result is null.
            for (int i = 0; i < RDNSs.Length; i++)
            {
                EndPoint remote = RDNSs[i];

                //发送数据
                socket.SendTo(rawData, remote);

                byte[] buff = new byte[512];
                //接受数据
                int recvlen = socket.ReceiveFrom(buff, ref remote);

                //接受到的数据长度通常不是512
                byte[] re_buff = new byte[recvlen];
                // For example, a 95-byte reply yields a 95-byte array copied out of the 512-byte
                // buffer.
                Array.Copy(buff, re_buff, recvlen);

                return re_buff;
            }
            return null;
        }

        #region IRunningAble 成员


        private MyAlnedex.RunningState _running = MyAlnedex.RunningState.Ended;
        public MyAlnedex.RunningState RunningState
        {
            get { return _running; }
            private set { _running = value; }
        }

        public bool Resume()
        {
            return false;
        }

        public bool Start()
        {
            if (_running == MyAlnedex.RunningState.Running) return false;
            _running = MyAlnedex.RunningState.Running;

            if (!string.IsNullOrEmpty(g.configure.server_setting_forwarders))
                RDNSs = new IPEndPoint[]{new IPEndPoint(IPAddress.Parse(g.configure.server_setting_forwarders), 53)};
            else
                RDNSs = new IPEndPoint[] { new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53) };

            socket.Bind(LocalEndPoint);
            socket.ReceiveTimeout = RecvTimeout;
            return true;
        }

        public void StartA()
        {
            Start();
        }

        public bool Stop()
        {
            if (_running == MyAlnedex.RunningState.Ended) return false;
            _running = MyAlnedex.RunningState.Ended;
            // The bound socket is closed; the next Start binds a new one.
            socket.Close();
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            return true;
        }

        public bool Suspend()
        {
            return false;
        }

        #endregion
    }
}
