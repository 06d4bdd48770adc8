/*
 * Describes one device model with a fixed profile of one Ethernet port and one COM port, and no
 * virtual COM, USDG, RVCOM or lock support. It also loads the model's embedded images on first use
 * and runs its firmware update. HandleContextMenuUpdateFirmware resets m_AskFileNameEvent, asks
 * for an update file and blocks until BatchUpdateFirmwareFile has read the file into
 * m_FirmwareFileContent and set the event. It then requests the update, closes the socket and
 * hands the bytes to a FirmwareUpdateHandlerV2. The handler's callbacks clear the update state,
 * return the device to INIT and raise OnBatchDone.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using EDGDeviceBase;
using EKI1361MB;
using EDGCommon;
using EDGConfigBase;
using EDGConfigNew;

namespace EKI1361MB_CE
{
    public class DeviceEKI1361MB_CE : DeviceEKI1361MB
    {
        /// <summary>
        /// Returned by DeviceType and copied into FirmwareUpdateInfoV2.DeviceType, so the update
        /// request carries this value.
        /// </summary>
        private static readonly ushort DEVICETYPE = 49761;

        private static readonly String DEVICETYPENAME = "EKI-1361-MB-CE";

        /// <summary>
        /// Static, so every instance hands out the same tree node from TypeNode.
        /// </summary>
        private static TreeNode m_TypeNode = new TreeNode(DEVICETYPENAME);

        /// <summary>
        /// Static and created on first read of NodeIcon, then shared by all instances.
        /// </summary>
        private static Bitmap m_NodeIcon;

        private static Bitmap m_PinPicture;

        /// <summary>
        /// Built once by GetTypeForm and returned on every later call, so all instances share one
        /// PictureBox.
        /// </summary>
        private static PictureBox m_TypeForm;

        /// <summary>
        /// Region layout passed to FirmwareUpdateHandlerV2. BatchUpdateFirmwareFile makes the whole
        /// file the kernel region and leaves romfs empty: a 1,048,576-byte file gives kernel start
        /// 0, length 1,048,576, and romfs start 0, length 0.
        /// </summary>
        private int m_KernalStartAddr;
        private int m_RomfsStartAddr;
        private int m_KernalLength;
        private int m_RomfsLength;

        /// <summary>
        /// Created for each update in HandleContextMenuRedbootUpdate and set to null again once the
        /// user has confirmed the result.
        /// </summary>
        private FirmwareUpdateHandlerV2 m_FirmwareUpdateHandlerV2;

        public DeviceEKI1361MB_CE()
        {
        }
        public override ushort DeviceType
        {
            get { return DEVICETYPE; }
        }

        public override String DeviceTypeName
        {
            get { return DEVICETYPENAME; }
        }

        public override ushort EthRealAmount
        {
            get { return 1; }
        }

        public override ushort EthPortAmount
        {
            get { return 1; }
        }

        public override ushort ComPortAmount
        {
            get { return 1; }
        }

        public override TreeNode TypeNode
        {
            get { return m_TypeNode; }
        }

        public override Bitmap NodeIcon
        {
            get
            {
                if (m_NodeIcon == null)
                {
                    // The resource name is resolved relative to the namespace of GetType().
                    m_NodeIcon = new Bitmap(GetType(), "images.EKI.ico");
                }
                return m_NodeIcon;
            }
        }

        public override Bitmap PinPicture
        {
            get
            {
                if (m_PinPicture == null)
                {
                    m_PinPicture = new Bitmap(GetType(), "images.PIN-NEW.JPG");
                }
                return m_PinPicture;
            }
        }

        public override bool SupportVirtualCOM
        {
            get { return false; }
        }

        public override bool SupportUSDG
        {
            get { return false; }
        }

        public override bool SupportRVCOM
        {
            get { return false; }
        }

        public override bool SupportLock
        {
            get { return false; }
        }

        public override DeviceBase FactoryMethod()
        {
            return new DeviceEKI1361MB_CE();
        }

        public override Control GetTypeForm()
        {
            if (m_TypeForm == null)
            {
                m_TypeForm = new PictureBox();
                m_TypeForm.Image = new Bitmap(GetType(), "images.EKI-1361MB-CE.jpg");
                m_TypeForm.SizeMode = PictureBoxSizeMode.Zoom;
                m_TypeForm.MaximumSize = new Size(440, 440);
                m_TypeForm.MinimumSize = new Size(50, 50);
            }

            return m_TypeForm;
        }

        public override String GetNetPrefix(int index)
        {
            // The index is ignored, and the same prefix is returned for any index.
            return LanIPrefix;
        }

        /// <summary>
        /// Raised from HandleRedbootFrimwareHandlerOnUserConfirmed with the device and its update
        /// result.
        /// </summary>
        public override event DeviceBase.BatchUpdateFirmwareHandler OnBatchDone;

        /// <summary>
        /// Loads the chosen file into m_FirmwareFileContent and sets the region fields. It returns
        /// false with a null file name on failure, so the waiting update handler stops.
        /// </summary>
        public override bool BatchUpdateFirmwareFile(String filename)
        {
            m_eCosUpdateFileName = filename;

            FileInfo fileinfo = new FileInfo(m_eCosUpdateFileName);

            long filesize = fileinfo.Length;

            try
            {
                // For an empty file, the name is cleared and the event set before throwing, so the
                // waiting thread wakes and sees no file.
                if (filesize <= 0)
                {
                    m_eCosUpdateFileName = null;
                    m_AskFileNameEvent.Set();

                    throw new Exception(m_Message39);
                }

                using (FileStream fs = new FileStream(m_eCosUpdateFileName, FileMode.Open, FileAccess.Read))
                {
                    // Versions are zeroed, and these zeros are what the update request later
                    // sends.
                    m_FirmwareMinorVersion = 0;
                    m_FirmwareMajorVersion = 0;
                    m_KernalStartAddr = 0;
                    m_RomfsStartAddr = 0;
                    // The size is cast to int, so the file must be smaller than 2 GB.
                    m_KernalLength = (int)filesize;
                    m_RomfsLength = 0;

                    m_FirmwareFileContent = new byte[filesize];

                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Read(m_FirmwareFileContent, 0, (int)filesize);
                }

                // Releases the WaitOne in HandleContextMenuUpdateFirmware.
                m_AskFileNameEvent.Set();
            }
            catch (Exception ex)
            {
                AdvLog.LogException(ex, ToString());
                OnNotifyMessage(ex.Message);
                m_eCosUpdateFileName = null;
                m_AskFileNameEvent.Set();

                return false;
            }

            return true;
        }

        protected override void HandleContextMenuUpdateFirmware(object sender, EventArgs e)
        {
            if (!TryQueryWithDirectConnect())
            {
                MessageBox.Show(m_Message37);

                return;
            }

            // Reset before asking, so WaitOne blocks until this request's file is read or
            // rejected.
            m_AskFileNameEvent.Reset();
            try
            {
                AskForRedbootUpdateFile();
            }
            catch (Exception ex)
            {
                AdvLog.LogException(ex, ToString());
                OnNotifyMessage(ex.Message);

                return;
            }

            m_AskFileNameEvent.WaitOne();

            // A null or empty name means the file was rejected or no file was given.
            if (m_eCosUpdateFileName == null || m_eCosUpdateFileName.Length == 0)
            {
                return;
            }

            FirmwareUpdateInfoV2 fui = new FirmwareUpdateInfoV2(
            m_IPEndPoint.Address,
            m_FirmwareMajorVersion,
            m_FirmwareMinorVersion);

            fui.NodeIdHigh = m_ActiveDataBase.NodeIdHigh;
            fui.NodeIdLow = m_ActiveDataBase.NodeIdLow;
            fui.MessageVersion = m_ActiveDataBase.MessageVersion;
            fui.DeviceType = DeviceType;

            UpdateFirmwareMode = Device_FirmwareUpdate_Mode.User;

            if (!OnRequestUpdate(fui))
            {
                AdvLog.WriteLog(MsgLevel.Error, "Ask for firmware update failed!");

                return;
            }

            // The control socket is removed from the dispatcher and closed before the transfer
            // starts.
            SocketDispatcher.Instance.DelSocket(m_Socket);

            m_Socket.Close();

            m_Socket = null;

            HandleContextMenuRedbootUpdate(sender, e);
        }

        protected override void HandleContextMenuRedbootUpdate(object sender, EventArgs e)
        {
            m_FirmwareUpdateHandlerV2 = new FirmwareUpdateHandlerV2(this, m_FirmwareFileContent,
                m_KernalStartAddr, m_KernalLength, m_RomfsStartAddr, m_RomfsLength);

            // Subscribed before BeginUpdate, so a confirmation during the update is not missed.
            m_FirmwareUpdateHandlerV2.OnUserConfirmed += HandleRedbootFrimwareHandlerOnUserConfirmed;

            m_FirmwareUpdateHandlerV2.BeginUpdate(HandleRedbootFirmwareUpdateHandlerEndUpdate);
        }

        protected override void HandleRedbootFirmwareUpdateHandlerEndUpdate(IAsyncResult ar)
        {
            m_FirmwareUpdateHandlerV2.EndUpdate(ar);
            // Clearing the name makes the next update start from a fresh file choice.
            m_eCosUpdateFileName = null;
        }

        protected override void HandleRedbootFrimwareHandlerOnUserConfirmed(DeviceBase device, FirmwareUpdateResult fur)
        {
            m_FirmwareUpdateHandlerV2 = null;

            // Set to INIT and reported as lost contact, because the device restarts after the
            // update and must be found again.
            Status = EnumStatus.INIT;

            OnLostContact();

            if (OnBatchDone != null)
            {
                OnBatchDone(device, fur);
            }
        }
    }
}
