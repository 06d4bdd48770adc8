// Stands in for the host's device libraries.
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using EDGCommon;
using EDGConfigBase;
using EDGConfigNew;
using EDGDeviceBase;

namespace EDGDeviceBase
{
    public enum EnumStatus { INIT, ONLINE }

    public enum Device_FirmwareUpdate_Mode { User }

    public abstract class DeviceBase
    {
        public delegate void BatchUpdateFirmwareHandler(DeviceBase device, FirmwareUpdateResult fur);

        protected String m_Message37 = "The device does not answer.";
        protected String m_Message39 = "The firmware file is empty.";
        protected String m_eCosUpdateFileName;
        protected ManualResetEvent m_AskFileNameEvent = new ManualResetEvent(false);
        protected int m_FirmwareMajorVersion;
        protected int m_FirmwareMinorVersion;
        protected byte[] m_FirmwareFileContent;
        protected IPEndPoint m_IPEndPoint;
        protected DataBase m_ActiveDataBase = new DataBase();
        protected Socket m_Socket;
        protected String LanIPrefix = "LAN";

        public readonly ContextMenuStrip ContextMenu = new ContextMenuStrip();

        public Func<String> AskFileName;

        public event Action<String> NotifyMessage;

        protected DeviceBase()
        {
            ContextMenu.Items.Add("Update Firmware", null, HandleContextMenuUpdateFirmware);
        }

        public IPEndPoint EndPoint { set => m_IPEndPoint = value; }

        public EnumStatus Status { get; set; }

        public Device_FirmwareUpdate_Mode UpdateFirmwareMode { get; set; }

        public abstract ushort DeviceType { get; }
        public abstract String DeviceTypeName { get; }
        public abstract ushort EthRealAmount { get; }
        public abstract ushort EthPortAmount { get; }
        public abstract ushort ComPortAmount { get; }
        public abstract TreeNode TypeNode { get; }
        public abstract Bitmap NodeIcon { get; }
        public abstract Bitmap PinPicture { get; }
        public abstract bool SupportVirtualCOM { get; }
        public abstract bool SupportUSDG { get; }
        public abstract bool SupportRVCOM { get; }
        public abstract bool SupportLock { get; }
        public abstract DeviceBase FactoryMethod();
        public abstract Control GetTypeForm();
        public abstract String GetNetPrefix(int index);
        public abstract event BatchUpdateFirmwareHandler OnBatchDone;
        public abstract bool BatchUpdateFirmwareFile(String filename);
        protected abstract void HandleContextMenuUpdateFirmware(object sender, EventArgs e);
        protected abstract void HandleContextMenuRedbootUpdate(object sender, EventArgs e);
        protected abstract void HandleRedbootFirmwareUpdateHandlerEndUpdate(IAsyncResult ar);
        protected abstract void HandleRedbootFrimwareHandlerOnUserConfirmed(DeviceBase device, FirmwareUpdateResult fur);

        public override String ToString() => DeviceTypeName + " " + m_IPEndPoint;

        protected void OnNotifyMessage(String message) => NotifyMessage?.Invoke(message);

        protected void OnLostContact() { }

        internal static Socket OpenSocket() =>
            new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 3000 };

        internal ulong? Exchange(Socket socket, byte[] packet)
        {
            byte[] answer = new byte[8];
            try
            {
                socket.SendTo(packet, m_IPEndPoint);
                return socket.Receive(answer) == answer.Length ? BitConverter.ToUInt64(answer, 0) : null;
            }
            catch (SocketException)
            {
                return null;
            }
        }

        protected bool TryQueryWithDirectConnect()
        {
            if (m_Socket == null)
            {
                m_Socket = OpenSocket();
                SocketDispatcher.Instance.AddSocket(m_Socket);
            }
            ulong? nodeId = Exchange(m_Socket, new byte[] { (byte)'Q' });
            if (nodeId == null)
            {
                return false;
            }
            m_ActiveDataBase.NodeIdHigh = (uint)(nodeId >> 32);
            m_ActiveDataBase.NodeIdLow = (uint)nodeId;
            Status = EnumStatus.ONLINE;
            return true;
        }

        protected void AskForRedbootUpdateFile()
        {
            String filename = AskFileName();
            if (filename != null)
            {
                BatchUpdateFirmwareFile(filename);
                return;
            }
            m_eCosUpdateFileName = null;
            m_AskFileNameEvent.Set();
        }

        protected bool OnRequestUpdate(FirmwareUpdateInfoV2 fui)
        {
            return Exchange(m_Socket, new byte[] { (byte)'R' }) == ((ulong)fui.NodeIdHigh << 32 | fui.NodeIdLow);
        }
    }
}

namespace EKI1361MB
{
    public abstract class DeviceEKI1361MB : DeviceBase { }
}

namespace EDGCommon
{
    public enum MsgLevel { Error }

    public static class AdvLog
    {
        public static void WriteLog(MsgLevel level, String message) => Console.Error.WriteLine(level + ": " + message);

        public static void LogException(Exception ex, String source) => Console.Error.WriteLine(source + ": " + ex.Message);
    }

    public class SocketDispatcher : HashSet<Socket>
    {
        public static readonly SocketDispatcher Instance = new SocketDispatcher();

        public void AddSocket(Socket socket) => Add(socket);

        public void DelSocket(Socket socket) => Remove(socket);
    }
}

namespace EDGConfigBase
{
    public class DataBase
    {
        public uint NodeIdHigh { get; set; }
        public uint NodeIdLow { get; set; }
        public byte MessageVersion { get; set; }
    }
}

namespace EDGConfigNew
{
    public enum FirmwareUpdateResult { Success, Failure }

    public class FirmwareUpdateInfoV2 : DataBase
    {
        public FirmwareUpdateInfoV2(IPAddress address, int majorVersion, int minorVersion) { }

        public ushort DeviceType { get; set; }
    }

    public class FirmwareUpdateHandlerV2
    {
        private readonly DeviceBase m_Device;
        private readonly ArraySegment<byte>[] m_Parts;

        public FirmwareUpdateHandlerV2(DeviceBase device, byte[] image, int kernalStartAddr, int kernalLength,
            int romfsStartAddr, int romfsLength)
        {
            m_Device = device;
            m_Parts = new[] { new ArraySegment<byte>(image, kernalStartAddr, kernalLength),
                new ArraySegment<byte>(image, romfsStartAddr, romfsLength) };
        }

        public event DeviceBase.BatchUpdateFirmwareHandler OnUserConfirmed;

        // OnUserConfirmed comes after the callback, which still calls EndUpdate.
        public IAsyncResult BeginUpdate(AsyncCallback callback)
        {
            Task<FirmwareUpdateResult> update = Task.Run(Transfer);
            update.ContinueWith(done =>
            {
                callback(done);
                OnUserConfirmed(m_Device, done.Result);
            });
            return update;
        }

        public FirmwareUpdateResult EndUpdate(IAsyncResult ar) => ((Task<FirmwareUpdateResult>)ar).Result;

        private FirmwareUpdateResult Transfer()
        {
            using (Socket socket = DeviceBase.OpenSocket())
            {
                foreach (ArraySegment<byte> part in m_Parts)
                {
                    for (int sent = 0; sent < part.Count; sent += 1023)
                    {
                        byte[] packet = new[] { (byte)'D' }.Concat(
                            new ArraySegment<byte>(part.Array, part.Offset + sent, Math.Min(1023, part.Count - sent))).ToArray();
                        if (m_Device.Exchange(socket, packet) == null)
                        {
                            return FirmwareUpdateResult.Failure;
                        }
                    }
                }
            }
            return FirmwareUpdateResult.Success;
        }
    }
}
