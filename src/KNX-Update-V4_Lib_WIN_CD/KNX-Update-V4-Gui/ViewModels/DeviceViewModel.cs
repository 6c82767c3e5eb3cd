/*
 * Wraps one bus device for the device list: it starts with an address only, gets its CDevice later
 * through vfnAddDevice, and mirrors that device's identity as read-only properties.
 * vfnReadProductInfo asks the device for product data over HTTP and copies the results here,
 * logging failures instead of throwing.
 */
using NKnxUpdateV4Gui.Resources;
using NKnxUpdateV4Lib;
using System;
using System.Reflection;

namespace NKnxUpdateV4Gui.ViewModels
{
    public class DeviceViewModel : ViewModelBase
    {
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public DeviceViewModel(String zAddress)
        {
            _mzAddress = zAddress;
        }

        private String _mzAddress;
        public String mzAddress
        {
            get => _mzAddress;
            set => SetProperty(ref _mzAddress, value);
        }

        private CDevice? _mDevice;
        public CDevice? mDevice
        {
            get => _mDevice;
            set
            {
                SetProperty(ref _mDevice, value);
                // An empty name tells bindings that every property changed, so the derived order
                // number, serial, firmware and manufacturer refresh together with the device.
                OnPropertyChanged(String.Empty);
            }
        }

        /// <summary>
        /// These stay null until a device has been added.
        /// </summary>
        public String? mzOrderNumber => mDevice?.mzOrderNumber;
        public String? mzSerialNumber => mDevice?.mzSerialNumber;
        public String? mzFirmwareVersion => mDevice?.mzFirmwareVersion;
        public UInt16? muManufacturerId => mDevice?.muManufacturerId;

        private String? _mzProductName;
        public String? mzProductName
        {
            get => _mzProductName;
            set => SetProperty(ref _mzProductName, value);
        }

        private bool _mbIsEnabled = true;
        public bool mbIsEnabled
        {
            get => _mbIsEnabled;
            set => SetProperty(ref _mbIsEnabled, value);
        }

        private bool _mbIsSelected = false;
        public bool mbIsSelected
        {
            get => _mbIsSelected;
            set => SetProperty(ref _mbIsSelected, value);
        }

        private bool _mbIsInterface = false;
        public bool mbIsInterface
        {
            get => _mbIsInterface;
            set => SetProperty(ref _mbIsInterface, value);
        }

        private String? _mzUpdateStatus;
        public String? mzUpdateStatus
        {
            get => _mzUpdateStatus;
            set => SetProperty(ref _mzUpdateStatus, value);
        }

        private String _mForeground = "Black";
        public String mForeground
        {
            get => _mForeground;
            set => SetProperty(ref _mForeground, value);
        }

        /// <summary>
        /// Unlike the properties above, these raise no change notification.
        /// </summary>
        public String? mzUpdateFilePath { get; set; }
        public CUpdateFile? mUpdateFile { get; private set; }

        public void vfnAddDevice(CDevice cDevice)
        {
            mDevice = cDevice;
        }

        public void vfnSetUpdateFile(String? zPath)
        {
            // Each call replaces the previous update file.
            mUpdateFile = new CUpdateFile(zPath!);
        }

        // Produktname und Updatedatei vom Herstellerserver
        public void vfnReadProductInfo()
        {
            try
            {
                // Blocks until the HTTP requests finish; if no device was set, the exception lands
                // in the catch below.
                mDevice!.vfnReadProductInfo(Brand.server);
                mzProductName = mDevice.mzProductName;
                mzUpdateFilePath = mDevice.mzUpdateFilePath;
            }
            catch (Exception cException)
            {
                // After a failure, product name and update path keep their previous values.
                mLogger.Warn(mzAddress + " Produktinfo lesen fehlgeschlagen: " + cException.Message);
            }
        }
    }
}
