using NKnxGatewayStandIn;
using NKnxUpdateV4Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// KNX_SEARCH_ENDPOINT gilt für den ganzen Prozess
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NKnxUpdateV4Lib.Tests
{
    public class CKnxUpdateTests
    {
        private class CSyncProgress<T>(Action<T> vfnReport) : IProgress<T>
        {
            public void Report(T value) => vfnReport(value);
        }

        private static readonly String zData = Path.Combine(AppContext.BaseDirectory, "Data");
        private static readonly String zUpdateFile = Path.Combine(zData, "SynOhr_1144_2.1.0.bin");

        private static CStandInLine cfnLine() => CStandInLine.cfnLoad(Path.Combine(zData, "devices.csv"));

        private static Task<CBus> xfnOpenManual(CStandInGateway cGateway, CSecureSettings? cSecureSettings = null)
        {
            return CBus.xfnOpenBusKnxIp(new CManualInterface() { mcIpAddress = IPAddress.Loopback, muPort = (UInt16)cGateway.miPort }, cSecureSettings);
        }

        private static async Task<CDevice> xfnReadDevice(CBus cBus, String zAddress)
        {
            CDevice cDevice = await cBus.xfnOpenConnectionless(zAddress, CancellationToken.None);
            await cDevice.xfnReadDeviceInfo();
            return cDevice;
        }

        private static ValueTask<CIpInterface> xfnDiscover(CStandInGateway cGateway)
        {
            Environment.SetEnvironmentVariable("KNX_SEARCH_ENDPOINT", "127.0.0.1:" + cGateway.miPort);
            return CBus.xfnDiscoverIpInterfaces().FirstAsync();
        }

        [Fact]
        public async Task DiscoveredGatewayConnectsAndReportsItsStop()
        {
            CStandInGateway cGateway = new CStandInGateway(cfnLine(), 0);
            CIpInterface cInterface = await xfnDiscover(cGateway);
            Assert.Equal(("1.1.250", IPROTOCOLTYPE.IPTUNNELING_UDP, false), (cInterface.mzIndividualAddress, cInterface.meProtocolType, cInterface.mbIsSecure));

            CBus cBus = await CBus.xfnOpenBusKnxIp(cInterface, null);
            Assert.Equal("1.1.251", cBus.mcMedium.zDeviceAddress);
            Assert.Equal(new[] { "1.1.251", "1.1.252" }, cBus.maTunnelAddresses);

            TaskCompletionSource cChanged = new TaskCompletionSource();
            cBus.mEventBusStateChanged += (sender, e) => cChanged.TrySetResult();
            cGateway.Dispose();
            await cChanged.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("Closed", cBus.mzConnectionState);
            Assert.Equal("IP-Interface invalid or not responding", (await Assert.ThrowsAsync<Exception>(() => xfnOpenManual(cGateway))).Message);
        }

        [Fact]
        public async Task ScanFindsTheLineAndReadsDevices()
        {
            using CStandInGateway cGateway = new CStandInGateway(cfnLine(), 0);
            CBus cBus = await xfnOpenManual(cGateway);
            List<Int32> aProgress = new();

            CNetwork cNetwork = await cBus.xfnGetNetwork();
            List<String> aFound = await cNetwork.xfnScanIndividualAddressRange("1.1.0", "1.1.20", new CSyncProgress<Int32>(aProgress.Add), CancellationToken.None).ToListAsync();
            Assert.Equal(new[] { "1.1.1", "1.1.5", "1.1.9" }, aFound);
            Assert.Equal(100, aProgress.Last());

            CDevice cDevice = await xfnReadDevice(cBus, "1.1.1");
            Assert.Equal((166, "1144", "00A600000001", "2.0.0", 55), (cDevice.muManufacturerId, cDevice.mzOrderNumber, cDevice.mzSerialNumber, cDevice.mzFirmwareVersion, cDevice.muMaxApduLength));

            Assert.Equal("Failed to connect to", Record.Exception(() => { cBus.xfnOpenConnectionless("1.1.2", CancellationToken.None); })?.Message);
            await Assert.ThrowsAsync<TaskCanceledException>(async () => await cNetwork.xfnScanIndividualAddressRange("1.1.0", "1.1.20", new CSyncProgress<Int32>(_ => { }), new CancellationToken(true)).ToListAsync());
            await cBus.xfnDispose();
        }

        [Fact]
        public async Task UpdateInstallsOnlyFittingFilesUntilCancelled()
        {
            using CStandInGateway cGateway = new CStandInGateway(cfnLine(), 0);
            CBus cBus = await xfnOpenManual(cGateway);
            CDevice cDevice = await xfnReadDevice(cBus, "1.1.5");
            CUpdateFile cFile = new CUpdateFile(zUpdateFile);
            Assert.True(await CUpdate.bfnUpdateIsCompatibleWithDevice(cDevice, cFile));

            List<CProgress> aProgress = new();
            String zVersion = await new CUpdate().xfnUpdateDevice(cBus, cDevice, "1.1.5", cFile, 0, 50, new CSyncProgress<CProgress>(aProgress.Add), CancellationToken.None);
            Assert.Equal(100, aProgress.Last().muProgress);
            Assert.Equal(CUpdateFile.zfnGetFirmwareVersionFromUpdateFileName(zUpdateFile), zVersion);
            Assert.False(cFile.bfnUpdateRequiresFactoryReset());

            Assert.False(await CUpdate.bfnUpdateIsCompatibleWithDevice(await xfnReadDevice(cBus, "1.1.9"), cFile));
            CDevice cOther = await xfnReadDevice(cBus, "1.1.1");
            Exception cException = await Assert.ThrowsAsync<Exception>(() => new CUpdate().xfnUpdateDevice(cBus, cOther, "1.1.1", cFile, 0, 50, new CSyncProgress<CProgress>(_ => { }), new CancellationToken(true)));
            Assert.Equal("Cancel", cException.Message);
            Assert.Equal("2.0.0", (await xfnReadDevice(cBus, "1.1.1")).mzFirmwareVersion);
            await cBus.xfnDispose();
        }

        [Fact]
        public async Task SecureGatewayNeedsItsKeyring()
        {
            using CStandInGateway cGateway = new CStandInGateway(cfnLine(), 0, "00A612345678", "UserPass1", "DevAuth1");
            CIpInterface cInterface = await xfnDiscover(cGateway);
            Assert.True(cInterface.mbIsSecure);
            Assert.Equal("GatewayIsSecure", (await Assert.ThrowsAsync<Exception>(() => CBus.xfnOpenBusKnxIp(cInterface, null))).Message);

            CBus cBus = await CBus.xfnOpenBusKnxIp(cInterface, new CSecureSettings(Path.Combine(zData, "standin.knxkeys"), "KeyringPass1"));
            Assert.Equal("2.0.0", (await xfnReadDevice(cBus, "1.1.1")).mzFirmwareVersion);
            await cBus.xfnDispose();
        }

        [Fact]
        public async Task SecureGatewayRefusesWrongPasswordAndUnknownSerial()
        {
            using CStandInGateway cGateway = new CStandInGateway(cfnLine(), 0, "00A612345678", "UserPass1", "DevAuth1");
            Assert.Equal("PasswordRequired", (await Assert.ThrowsAsync<Exception>(() => xfnOpenManual(cGateway))).Message);
            Assert.Equal("Verify session failed: AccessDenied", (await Assert.ThrowsAsync<Exception>(() => xfnOpenManual(cGateway, new CSecureSettings("Falsch")))).Message);
            CBus cBus = await xfnOpenManual(cGateway, new CSecureSettings("UserPass1"));
            await cBus.xfnDispose();

            using CStandInGateway cOther = new CStandInGateway(cfnLine(), 0, "00A699999999", "UserPass1", "DevAuth1");
            Assert.Equal("GatewayScanInvalidSerialnumber", (await Assert.ThrowsAsync<Exception>(() => xfnOpenManual(cOther, new CSecureSettings(Path.Combine(zData, "standin.knxkeys"), "KeyringPass1")))).Message);
        }

        [Fact]
        public async Task UsbInterfaceReportsItsAddressAndScansTheLine()
        {
            CUsbInterface cInterface = new CUsbInterface(new CStandInHidDevice(cfnLine(), "1.1.200"));
            CBus cBus = await CBus.xfnOpenBusUsb(cInterface, false, false);
            Assert.IsType<CKnxMediaWiredUsb>(cBus.mcMedium);
            Assert.Equal("1.1.200", cBus.mcMedium.zDeviceAddress);

            List<String> aFound = await (await cBus.xfnGetNetwork()).xfnScanIndividualAddressRange("1.1.1", "1.1.10", new CSyncProgress<Int32>(_ => { }), CancellationToken.None).ToListAsync();
            Assert.Equal(new[] { "1.1.1", "1.1.5", "1.1.9" }, aFound);
            await cBus.xfnDispose();
        }

        [Fact]
        public async Task ProductServerGivesNameAndUpdateFile()
        {
            const String zServer = "http://localhost:18080/";
            Assert.False(CGlobals.bfnInternetConnectionIsAvailable(zServer));
            using CStandInProductServer cServer = new CStandInProductServer(zServer, Path.Combine(zData, "products.csv"), zData);
            Assert.True(CGlobals.bfnInternetConnectionIsAvailable(zServer));

            using CStandInGateway cGateway = new CStandInGateway(cfnLine(), 0);
            CBus cBus = await xfnOpenManual(cGateway);
            CDevice cDevice = await xfnReadDevice(cBus, "1.1.1");
            cDevice.vfnReadProductInfo(zServer);
            Assert.Equal("SynOhr", cDevice.mzProductName);
            Assert.Equal(File.ReadAllBytes(zUpdateFile), File.ReadAllBytes(cDevice.mzUpdateFilePath!));

            CDevice cOther = await xfnReadDevice(cBus, "1.1.9");
            cOther.vfnReadProductInfo(zServer);
            Assert.Null(cOther.mzProductName ?? cOther.mzUpdateFilePath);
            await cBus.xfnDispose();
        }
    }
}
