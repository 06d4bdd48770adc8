// Stands in for the host program, and for the device unit.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using EDGDeviceBase;

namespace EDGHost
{
    public static class Host
    {
        [STAThread]
        public static int Main(String[] args)
        {
            TreeView tree = new TreeView { Dock = DockStyle.Left, Width = 250, ImageList = new ImageList() };
            FlowLayoutPanel pictures = new FlowLayoutPanel { Dock = DockStyle.Fill };
            SemaphoreSlim results = new SemaphoreSlim(0);
            OpenFileDialog dialog = new OpenFileDialog();
            int units = 0;
            foreach (String dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(DeviceBase)) && !t.IsAbstract))
                {
                    DeviceBase model = (DeviceBase)Activator.CreateInstance(type);
                    model.TypeNode.ImageIndex = tree.ImageList.Images.Count;
                    tree.ImageList.Images.Add(model.NodeIcon);
                    tree.Nodes.Add(model.TypeNode);
                    pictures.Controls.Add(model.GetTypeForm());
                    pictures.Controls.Add(new PictureBox { Image = model.PinPicture });
                    for (int i = 0; i < 2; i++)
                    {
                        DeviceBase device = model.FactoryMethod();
                        device.EndPoint = new Unit((ulong)++units).EndPoint;
                        device.AskFileName = () => args.Length == 1 ? args[0] : dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
                        device.NotifyMessage += Console.WriteLine;
                        device.OnBatchDone += (sender, fur) => { Console.WriteLine(sender + ": " + fur); results.Release(); };
                        model.TypeNode.Nodes.Add(new TreeNode(device.ToString()) { ContextMenuStrip = device.ContextMenu });
                        if (args.Length == 1)
                        {
                            device.ContextMenu.Items[0].PerformClick();
                        }
                    }
                }
            }
            if (args.Length == 1)
            {
                return Enumerable.Range(0, units).All(unit => results.Wait(10000)) ? 0 : 1;
            }
            Form form = new Form { Width = 600 };
            form.Controls.Add(pictures);
            form.Controls.Add(tree);
            tree.ExpandAll();
            Application.Run(form);
            return 0;
        }
    }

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
