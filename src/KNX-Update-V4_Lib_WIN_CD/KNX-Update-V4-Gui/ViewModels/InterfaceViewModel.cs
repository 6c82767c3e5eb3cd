/*
 * Adapts a KNX interface for the GUI: InterfaceViewModel keeps the interface, a CDevice at its
 * individual address and editable address fields, and ManualInterfaceViewModel wraps a
 * CManualInterface so typed IP address and port go straight into it.
 */
using NKnxUpdateV4Lib;
using System;
using System.Net;

namespace NKnxUpdateV4Gui.ViewModels
{
    public class InterfaceViewModel : ViewModelBase
    {
        public InterfaceViewModel(CKnxInterface cInterface)
        {
            mInterface = cInterface;
            // An empty address becomes 0.0.0, because parsing needs three dot-separated parts.
            mDevice = new CDevice(null, String.IsNullOrEmpty(cInterface.mzIndividualAddress) ? "0.0.0" : cInterface.mzIndividualAddress);
            _mzDevicePhysicalAddress = cInterface.mzIndividualAddress;
            // Null for interfaces without an IP address, such as discovered USB interfaces.
            _mzDeviceAddress = cInterface.mcIpAddress?.ToString();
        }

        public CKnxInterface mInterface { get; }
        public CDevice mDevice { get; }

        public String mzName
        {
            get => mInterface.mzName;
        }

        private String? _mzDevicePhysicalAddress;
        public String? mzDevicePhysicalAddress
        {
            get => _mzDevicePhysicalAddress;
            set => SetProperty(ref _mzDevicePhysicalAddress, value);
        }

        private String? _mzDeviceAddress;
        public String? mzDeviceAddress
        {
            get => _mzDeviceAddress;
            set => SetProperty(ref _mzDeviceAddress, value);
        }

        private bool _mbAutoAssignAddresses = false;
        public bool mbAutoAssignAddresses
        {
            get => _mbAutoAssignAddresses;
            set => SetProperty(ref _mbAutoAssignAddresses, value);
        }
    }

    // Vom Benutzer eingegebene IP-Schnittstelle; das Panel bearbeitet IP-Adresse und Port
    public class ManualInterfaceViewModel : InterfaceViewModel
    {
        public ManualInterfaceViewModel() : base(new CManualInterface() { mzName = "IP" })
        {
        }

        private CManualInterface mcManualInterface
        {
            get => (CManualInterface)mInterface;
        }

        public String? mzIpAddress
        {
            get => mcManualInterface.mcIpAddress?.ToString();
            set
            {
                // Unparseable text such as "abc" sets the interface address to null, while the
                // display field keeps the raw text.
                mcManualInterface.mcIpAddress = IPAddress.TryParse(value, out IPAddress? cAddress) ? cAddress : null;
                mzDeviceAddress = value;
                OnPropertyChanged();
            }
        }

        public String mzPort
        {
            get => mcManualInterface.muPort.ToString();
            set
            {
                // Out-of-range or non-numeric text such as "70000" keeps the old port; the
                // notification lets the view read back the stored value.
                if (UInt16.TryParse(value, out UInt16 uPort))
                {
                    mcManualInterface.muPort = uPort;
                }
                OnPropertyChanged();
            }
        }
    }
}
