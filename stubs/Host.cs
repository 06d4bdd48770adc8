// Stands in for the device unit.
using System.Net;
using System.Net.Sockets;

namespace EDGHost
{
    public class Unit
    {
        private readonly UdpClient m_Client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly byte[] m_NodeId;

        public readonly List<byte> Firmware = new List<byte>();

        public Unit(ulong nodeId)
        {
            m_NodeId = BitConverter.GetBytes(nodeId);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public IPEndPoint EndPoint => (IPEndPoint)m_Client.Client.LocalEndPoint;

        private void Serve()
        {
            while (true)
            {
                IPEndPoint sender = null;
                byte[] packet = m_Client.Receive(ref sender);
                if (packet[0] == 'D')
                {
                    Firmware.AddRange(packet.Skip(1));
                }
                m_Client.Send(m_NodeId, m_NodeId.Length, sender);
            }
        }
    }
}
