/*
 * Tests the device model through DeviceBase only: its fixed descriptive values, pictures and form
 * shared across instances, loading a firmware file, and a full update against a stub Unit
 * listening on loopback, which records each data payload it receives.
 */
using EDGConfigNew;
using EDGDeviceBase;
using EDGHost;
using EKI1361MB_CE;
using Xunit;

public class DeviceTests
{
    private static DeviceBase NewDevice() => new DeviceEKI1361MB_CE().FactoryMethod();

    [Fact]
    public void DescribesTheModel()
    {
        DeviceBase device = NewDevice();

        Assert.Equal(49761, device.DeviceType);
        Assert.Equal("EKI-1361-MB-CE", device.DeviceTypeName);
        Assert.Equal(new ushort[] { 1, 1, 1 }, new[] { device.EthRealAmount, device.EthPortAmount, device.ComPortAmount });
        Assert.False(device.SupportVirtualCOM || device.SupportUSDG || device.SupportRVCOM || device.SupportLock);
        Assert.Equal("LAN", device.GetNetPrefix(0));
    }

    [Fact]
    public void ShowsTheModelWithPicturesSharedByEveryInstance()
    {
        DeviceBase first = NewDevice();
        DeviceBase second = NewDevice();

        Assert.Same(first.NodeIcon, second.NodeIcon);
        Assert.Same(first.PinPicture, second.PinPicture);
        // GetTypeForm is expected to return one shared control, not a new form per call.
        Assert.Same(first.GetTypeForm(), second.GetTypeForm());
    }

    [Fact]
    public void LoadsAFirmwareFile()
    {
        DeviceBase device = NewDevice();
        String message = null;
        device.NotifyMessage += text => message = text;
        String file = Path.GetTempFileName();

        // GetTempFileName creates an empty file, so the first load is expected to fail and report
        // the empty-file message through NotifyMessage.
        Assert.False(device.BatchUpdateFirmwareFile(file));
        Assert.Equal("The firmware file is empty.", message);
        File.WriteAllBytes(file, new byte[] { 1 });
        Assert.True(device.BatchUpdateFirmwareFile(file));
        File.Delete(file);
        // Once the file is deleted, the exception is expected to reach the caller rather than be
        // turned into a false result.
        Assert.Throws<FileNotFoundException>(() => device.BatchUpdateFirmwareFile(file));
    }

    [Fact]
    public void UpdatesAUnitsFirmwareOnlyWithAChosenFile()
    {
        // At 5000 bytes the image spans several packets, since Transfer sends at most 1023 bytes
        // per packet.
        byte[] firmware = new byte[5000];
        new Random().NextBytes(firmware);
        String file = Path.GetTempFileName();
        File.WriteAllBytes(file, firmware);
        Unit unit = new Unit(42);
        DeviceBase device = NewDevice();
        device.EndPoint = unit.EndPoint;
        List<FirmwareUpdateResult> results = new List<FirmwareUpdateResult>();
        AutoResetEvent done = new AutoResetEvent(false);
        device.OnBatchDone += (sender, fur) => { results.Add(fur); done.Set(); };

        // Holding the file open for writing makes the first pass see a file it cannot read.
        FileStream held = File.OpenWrite(file);

        // A locked file, no file, an empty file, then a file of several packets.
        foreach (String chosen in new[] { file, null, Path.GetTempFileName(), file })
        {
            device.AskFileName = () => chosen;
            // The click runs on a pool thread, so a click that blocks fails the test after two
            // seconds instead of hanging it.
            Assert.True(Task.Run(device.ContextMenu.Items[0].PerformClick).Wait(2000));
            // Releasing the lock after the first pass lets the last pass read the file; disposing
            // an already disposed stream again does nothing.
            held.Dispose();
            // The wait's result is ignored: passes that report nothing just time out, and the
            // single-result check below catches any extra reports.
            done.WaitOne(2000);
        }

        Assert.Equal(FirmwareUpdateResult.Success, Assert.Single(results));
        Assert.Equal(firmware, unit.Firmware);
        // After a successful update the device is still expected to be in INIT.
        Assert.Equal(EnumStatus.INIT, device.Status);
    }
}
