/*
 * Drives the main window of a KNX firmware update tool. It finds USB and KNXnet/IP interfaces,
 * opens a bus connection through one of them, scans a line for individual addresses, reads each
 * device's info and sends update files to the selected devices. Long-running work runs on
 * thread-pool tasks, and every change to the bound collections goes back through the dispatcher
 * captured at construction. Five busy flags plus mbBusIsConnected decide which commands are
 * enabled, and each operation must call vfnUpdateCommandsCanExecute whenever it sets or clears
 * one. Scan, refresh and update share one replaceable CancellationTokenSource, so a cancel always
 * reaches the most recently started operation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NKnxUpdateV4Gui.Properties;
using NKnxUpdateV4Gui.Resources;
using NKnxUpdateV4Gui.Views;
using NKnxUpdateV4Lib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfSample.UI;

namespace NKnxUpdateV4Gui.ViewModels
{
    /// <summary>
    /// Bound as the main window's view model. The info, device-info, changelog and manual-update
    /// windows it opens take the main window's DataContext, so they read and write the same
    /// properties shown here.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// One logger for the whole class, named after the declaring type found by reflection at
        /// type initialisation.
        /// </summary>
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ResourceManager cResources;

        /// <summary>
        /// Retry count handed to every batch update and to manual updates, unless expert options
        /// supply mzRetries instead.
        /// </summary>
        private const UInt16 uDefaultRetriesForUpdate = 50;
        /// <summary>
        /// APDU length used when mbSlowUpdate is on; otherwise the batch update passes 0 and leaves
        /// the length to CUpdate.xfnUpdateDevice.
        /// </summary>
        private const UInt16 uSlowUpdateApduLength = 55;

        /// <summary>
        /// Captured once in the constructor. Thread-pool code uses it with Invoke to reach the UI
        /// thread before touching bound collections or the collection view.
        /// </summary>
        private Dispatcher mDispatcher;
        /// <summary>
        /// Secure connection settings: built from a keyring file plus password, or from a password
        /// alone after a PasswordRequired error; cleared by the keyring reset command and read by
        /// xfnConnectBus.
        /// </summary>
        public CSecureSettings mSecureSettings;

        /// <summary>
        /// Replaced at the start of every scan, refresh and single-device update. xfnCancelUpdate
        /// and a closed bus connection cancel whichever instance is current at that moment.
        /// </summary>
        private CancellationTokenSource mCancellationTokenSource;

        public MainWindowViewModel()
        {
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so the view model has to
            // be created on the UI thread for the later Invoke calls to land there.
            mDispatcher = Dispatcher.CurrentDispatcher;
            cResources = Brand.ResourceManager;
            mUpdate = new CUpdate();
            mCancellationTokenSource = new CancellationTokenSource();

            // The view wraps mDevices and runs vfnDeviceFilter on every item; the handler is kept
            // in mDeviceFilter, and mbDeviceFilter refreshes the view so the filter runs again.
            mDevicesViewSource = new CollectionViewSource() { Source = mDevices };
            mDeviceFilter = vfnDeviceFilter;
            mDevicesViewSource.Filter += mDeviceFilter;
            mDevicesView = mDevicesViewSource.View;

            // Each command gets a CanExecute predicate. CommunityToolkit RelayCommand re-queries
            // it only on NotifyCanExecuteChanged, which is why vfnUpdateCommandsCanExecute exists
            // and is called around every state change.
            mInfoCommand = new RelayCommand(vfnInfo);
            mOpenManualCommand = new RelayCommand(vfnOpenManual);
            // Async operations are wrapped in plain Action lambdas, so a command returns at its
            // first await; each operation blocks re-entry by setting its own busy flag instead.
            mOpenChangelogCommand = new RelayCommand(async () => await xfnOpenChangelog());
            mShowDeviceInfoCommand = new RelayCommand(vfnShowDeviceInfo, () => mDevice?.mDevice is not null);

            // Interface selection, connect and keyring commands are enabled only while idle and
            // not yet connected; disconnect is enabled while connected unless a disconnect is
            // already running.
            mRefreshInterfacesCommand = new RelayCommand(async () => await xfnRefreshInterfaces(), () => bfnIdle() && !mbBusIsConnected);
            mConnectBusCommand = new RelayCommand(async () => await xfnConnectBus(), () => bfnIdle() && !mbBusIsConnected);
            mDisconnectBusCommand = new RelayCommand(async () => await xfnDisconnectBus(), () => mbBusIsConnected && !mbDisconnectBusRunning);
            mSelectKeyringFileCommand = new RelayCommand(async () => await xfnSelectKeyringFile(), () => bfnIdle() && !mbBusIsConnected);
            mResetKeyringFileCommand = new RelayCommand(vfnResetKeyringFile, () => bfnIdle() && !mbBusIsConnected);

            // Device commands need an open bus and no running operation; refreshing devices also
            // needs at least one entry in the list.
            mCheckDeviceConnectionCommand = new RelayCommand(async () => await xfnCheckDeviceConnection(), bfnConnectedIdle);
            mRefreshDevicesCommand = new RelayCommand(async () => await xfnRefreshDevices(), () => bfnConnectedIdle() && mDevices.Any());
            mUpdateDevicesCommand = new RelayCommand(async () => await xfnUpdateDevices(), bfnConnectedIdle);
            mShowManualUpdatePopupCommand = new RelayCommand(async () => await xfnShowManualUpdatePopup(), bfnConnectedIdle);
            // The manual update goes straight to the selected row's address; the predicate keeps
            // it disabled while nothing is selected.
            mManualUpdateCommand = new RelayCommand(async () => await xfnUpdateDevice(mDevice!.mzAddress), () => bfnConnectedIdle() && mDevice is not null);
            // Cancel is enabled only while a scan, refresh or update sets one of the two busy
            // flags it checks.
            mCancelUpdateCommand = new RelayCommand(async () => await xfnCancelUpdate(), () => mbIsBusyCheckingDevice || mbIsBusyUpdatingDevices);

            // Deleting rows needs idle state but no bus connection, so entries can be cleared
            // after disconnecting.
            mDeleteDeviceCommand = new RelayCommand(vfnDeleteDevice, () => bfnIdle() && mDevice is not null);
            mDeleteDevicesCommand = new RelayCommand(vfnDeleteDevices, bfnIdle);
            mDeleteAllDevicesCommand = new RelayCommand(vfnDeleteAllDevices, bfnIdle);
            mDeleteDisabledDevicesCommand = new RelayCommand(vfnDeleteDisabledDevices, bfnIdle);
        }

        /// <summary>
        /// True only when none of the five operation flags is set; for example, a running interface
        /// discovery alone makes it false and disables connect.
        /// </summary>
        private bool bfnIdle()
        {
            return !mbConnectBusRunning && !mbDisconnectBusRunning && !mbIsRefreshingInterfaces && !mbIsBusyCheckingDevice && !mbIsBusyUpdatingDevices;
        }

        /// <summary>
        /// Combination used by all device commands: bus open and no operation running.
        /// </summary>
        private bool bfnConnectedIdle()
        {
            return mbBusIsConnected && bfnIdle();
        }
        public String mzVersion
        {
            // Read on every get from the file version resource of the running assembly's file, the
            // ProductVersion string.
            get => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        }

        public String mzBrandName
        {
            get => cResources.GetString("brandName");
        }

        public String mzCopyright
        {
            get => cResources.GetString("copyright");
        }

        public String mzMainWindowTitle
        {
            // Manufacturer name from the brand resources plus the localised window title; also
            // used as the caption of every message box in this class.
            get => cResources.GetString("manufacturer") + " " + MyResources.zMainWindowTitle;
        }

        /// <summary>
        /// A new list is built on every read; "auto" sits next to the explicit language codes.
        /// </summary>
        public List<String> mAppLanguages => new List<string>() { "en", "de", "fr", "es", "ru", "nl", "it", "auto" };

        /// <summary>
        /// Open state of the interface selection popup; the mInterface setter closes it when the
        /// user picks an interface.
        /// </summary>
        private bool _mbInterfacePopup = false;
        public bool mbInterfacePopup
        {
            get => _mbInterfacePopup;
            set => SetProperty(ref _mbInterfacePopup, value);
        }

        /// <summary>
        /// Each reference stays non-null while its window is open, which keeps each window to a
        /// single instance; the window's Closing handler resets it to null.
        /// </summary>
        private Window?        mInfoWindow = null;
        private Window?        mDeviceInfoWindow = null;
        private Window?        mChangelogWindow = null;

        /// <summary>
        /// Plain fields, not observable properties. Whoever changes them must call
        /// vfnUpdateCommandsCanExecute, or the buttons keep their old enabled state.
        /// </summary>
        private bool mbDisconnectBusRunning = false;
        private bool mbConnectBusRunning = false;

        private bool mbIsRefreshingInterfaces = false;
        private bool mbIsBusyCheckingDevice = false;
        private bool mbIsBusyUpdatingDevices = false;
        /// <summary>
        /// Null while disconnected. xfnConnectBus assigns it and xfnDisconnectBus disposes it and
        /// sets it back to null.
        /// </summary>
        private CBus?  mBus = null;
        private bool _mbBusIsConnected = false;
        public bool mbBusIsConnected
        {
            get => _mbBusIsConnected;
            set => SetProperty(ref _mbBusIsConnected, value);
        }

        /// <summary>
        /// Only the batch update reads this flag; the manual update uses the expert-option fields
        /// instead.
        /// </summary>
        private bool _mbSlowUpdate = false;
        public bool mbSlowUpdate
        {
            get => _mbSlowUpdate;
            set => SetProperty(ref _mbSlowUpdate, value);
        }

        private bool _mbManualInterfaceConfig = false;
        public bool mbManualInterfaceConfig
        {
            get => _mbManualInterfaceConfig;
            set => SetProperty(ref _mbManualInterfaceConfig, value);
        }

        private ManualInterfaceViewModel _mManualInterface = new();
        public ManualInterfaceViewModel mManualInterface
        {
            get => _mManualInterface;
            set => SetProperty(ref _mManualInterface, value);
        }

        private InterfaceViewModel? _mInterface;
        public InterfaceViewModel? mInterface
        {
            get => _mInterface;
            // During a refresh, xfnRefreshInterfaces assigns the first found interface; the guard
            // keeps the popup open in that case, so it closes only on a selection made outside a
            // refresh.
            set
            {
                if (!mbIsRefreshingInterfaces)
                {
                    mbInterfacePopup = false;
                }

                // Selecting any interface leaves manual configuration mode.
                mbManualInterfaceConfig = false;
                SetProperty(ref _mInterface, value);
            }
        }

        /// <summary>
        /// Tunnel addresses reported by the bus after connecting. The line scan compares found
        /// addresses with this list and does not read devices at those addresses.
        /// </summary>
        private List<string>? maInterfaceTunnel = null;

        private ObservableCollection<InterfaceViewModel>? _mInterfaces = null;
        public ObservableCollection<InterfaceViewModel> mInterfaces
        {
            // The first read, normally by the binding, creates the collection and starts discovery
            // without awaiting it. xfnRefreshInterfaces catches and logs its own errors.
            get
            {
                if (_mInterfaces is null)
                {
                    _mInterfaces = new();
                    _ = xfnRefreshInterfaces();
                }

                return _mInterfaces;
            }
        }

        /// <summary>
        /// Line prefix in "area.line" form, combined with the start and end fields into full
        /// individual addresses for the scan.
        /// </summary>
        private String? _mScanLine = "0.0";
        public String? mScanLine
        {
            get => _mScanLine;
            set
            {
                // Any edit clears the error state, so the next validation starts fresh.
                mbIsBadInput = false;
                SetProperty(ref _mScanLine, value);
            }
        }

        /// <summary>
        /// Default range 1 to 255 covers every device number on a line except 0.
        /// </summary>
        private String? _mzDeviceAddressStart = "1";
        public String? mzDeviceAddressStart
        {
            get => _mzDeviceAddressStart;
            set
            {
                mbIsBadInput = false;
                SetProperty(ref _mzDeviceAddressStart, value);
            }
        }

        private String? _mzDeviceAddressEnd = "255";
        public String? mzDeviceAddressEnd
        {
            get => _mzDeviceAddressEnd;
            set
            {
                mbIsBadInput = false;
                SetProperty(ref _mzDeviceAddressEnd, value);
            }
        }

        private bool _mbIsBadInput = false;
        public bool mbIsBadInput
        {
            get => _mbIsBadInput;
            // Setting true also replaces the status text with the input hint; setting false leaves
            // the status as it is.
            set
            {
                SetProperty(ref _mbIsBadInput, value);

                if (value)
                {
                    mzStatus = MyResources.TextCheckInput;
                }
            }
        }

        /// <summary>
        /// Progress callback of the line scan, receiving percent values. At 100 the status switches
        /// from scanning to waiting for device info, because the devices are read only after the
        /// scan ends.
        /// </summary>
        private void vfnReportLineScanProgress(Int32 i)
        {
            mzTimeRemaining = "";
            mzStatus= MyResources.StatusStartDeviceScan;
            muUpdateProgress = i;

            if (i == 100)
            {
                mzStatus = MyResources.StatusWaitingForDeviceInfo;
            }
        }

        /// <summary>
        /// Opens a connectionless connection to one address, reads its device info and attaches the
        /// result to the given row. Every exception is caught and logged here, never rethrown, so a
        /// scan or refresh goes on with the next device after any failure.
        /// </summary>
        private async Task xfnConnectDevice(DeviceViewModel cDeviceModel, CancellationToken cancellationToken)
        {
            mLogger.Debug("Herstellen der Geräteverbindung mit " + cDeviceModel.mzAddress);

            try
            {
                // Re-query command states on the UI thread; this method usually runs on a pool
                // thread.
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
                mzStatus = MyResources.StatusCheckingDevice + " " + cDeviceModel.mzAddress;

                // Early exit once the shared token is cancelled, so a cancelled refresh skips the
                // remaining devices without opening connections.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                Task<CDevice> cConnectTask = mBus!.xfnOpenConnectionless(cDeviceModel.mzAddress, cancellationToken);

                // Five-second limit: if the delay task finishes first, the device counts as not
                // responding and the method returns; the row keeps its earlier state and the
                // connect task is not awaited any further.
                if (await Task.WhenAny(cConnectTask, Task.Delay(5000)) != cConnectTask)
                {
                    mLogger.Warn(cDeviceModel.mzAddress + " antwortet nicht (timeout)");
                    return;
                }

                // Awaiting the finished task rethrows any fault, so its message can be matched by
                // the catch filters below.
                await cConnectTask;

                // If a row with this address is already listed, its old device object is dropped
                // before the new one is attached. Single throws if the address appears twice.
                if (mDevices.Any(d => d.mzAddress == cDeviceModel.mzAddress))
                {
                    mDevices.Single(d => d.mzAddress == cDeviceModel.mzAddress).mDevice = null;
                }

                // A row becomes enabled only after the connection succeeded.
                cDeviceModel.mbIsEnabled = true;

                CDevice cDevice = cConnectTask.Result;

                try
                {
                    // Device info is read through the UI dispatcher and the returned task is
                    // awaited. If reading fails, the error is logged and the device is still
                    // attached with whatever info it holds.
                    await mDispatcher.Invoke<Task>(async () => await cDevice.xfnReadDeviceInfo());
                }
                catch (Exception cException)
                {
                    mLogger.Error(cDeviceModel.mzAddress + " Geräteinfos auslesen fehlgeschlagen: " + cException.Message);
                }

                cDeviceModel.vfnAddDevice(cDevice);

                // Product info is read only for manufacturer id 166 or 4, and only if the brand's
                // server answers the connectivity check.
                if (cDeviceModel.mDevice.muManufacturerId == 166 || cDeviceModel.mDevice.muManufacturerId == 4)
                {
                    if (CGlobals.bfnInternetConnectionIsAvailable(cResources.GetString("server")))
                    {
                        cDeviceModel.vfnReadProductInfo();
                    }
                }

                // Refresh the filtered view so a newly known product name can make the row visible
                // when the filter is on.
                mDispatcher.Invoke(() => mDevicesView.Refresh());
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
            }
            catch (Exception cException) when (cException.Message == "Failed to connect to")
            {
                // Connection failure on a known address: the row stays in the list but is disabled
                // and shows the no-connection status.
                if (mDevices.Where(d => d.mzAddress == cDeviceModel.mzAddress).Count() > 0)
                {
                    DeviceViewModel cDevice = mDevices.Where(d => d.mzAddress == cDeviceModel.mzAddress).Single();
                    cDevice.mbIsEnabled = false;
                    cDevice.mzUpdateStatus = MyResources.DeviceStatusNoConnection;
                }
            }
            catch (Exception cException) when (cException.Message == "DeviceSecure")
            {
                mLogger.Warn(cDeviceModel.mzAddress + " Herstellen der Geräteverbindung fehlgeschlagen: " + cException.Message);
                // A secure device cannot be read this way; the user gets a warning and the row is
                // left unchanged.
                MessageBox.Show(MyResources.MessageDeviceSecure, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception cException) when (cException.Message == "ConnectFailedNoResponse")
            {
                // No response and refused connections are logged only; the row keeps its current
                // state.
                mLogger.Info("Gerät " + cDeviceModel.mzAddress + " antwortet nicht");
            }
            catch (Exception cException) when (cException.Message == "ConnectRefused")
            {
                mLogger.Info("Gerät " + cDeviceModel.mzAddress + " verweigert die Verbindung");
            }
            catch (Exception cException)
            {
                // Any other failure is logged and swallowed like the cases above.
                mLogger.Error(cDeviceModel.mzAddress + " Herstellen der Geräteverbindung fehlgeschlagen: " + cException.Message);
            }
        }

        /// <summary>
        /// Checks the three scan fields in order and stops at the first bad one, leaving the result
        /// in mbIsBadInput.
        /// </summary>
        private void vfnCheckDeviceInput()
        {
            // Line must be two numbers 0 to 15 joined by a dot: "1.1" and "15.15" pass, while
            // "16.0", "1" or "1.1.1" fail.
            if (String.IsNullOrEmpty(mScanLine) || !Regex.IsMatch(mScanLine, "^([0-9]|1[0-5])\\.([0-9]|1[0-5])$"))
            {
                mbIsBadInput = true;
                return;
            }

            // Device number must be 0 to 255 written without leading zeros: "7" and "255" pass,
            // "007" and "256" fail.
            if (String.IsNullOrEmpty(mzDeviceAddressStart) || !Regex.IsMatch(mzDeviceAddressStart, "^([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])$"))
            {
                mbIsBadInput = true;
                return;
            }

            // The Parse calls run only after both regexes matched, so they always succeed; start
            // "200" with end "100" is rejected by the last condition.
            if (String.IsNullOrEmpty(mzDeviceAddressEnd) || !Regex.IsMatch(mzDeviceAddressEnd, "^([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])$") || Int32.Parse(mzDeviceAddressStart) > Int32.Parse(mzDeviceAddressEnd))
            {
                mbIsBadInput = true;
                return;
            }

            mbIsBadInput = false;
        }

        /// <summary>
        /// Runs one device update: loads the update file, checks that it fits the device, installs
        /// it, then compares the running firmware with the version in the file name. Some exception
        /// kinds are handled here and others are rethrown so the caller can stop a batch.
        /// </summary>
        private async Task xfnStartUpdate(DeviceViewModel cDeviceViewModel, UInt16 uApduLength, UInt16 uRetries, CancellationToken cCancellationToken)
        {
            try
            { 
                // The caller must set mzUpdateFilePath first; this loads the file into
                // mUpdateFile, which the rest of the method uses.
                cDeviceViewModel.vfnSetUpdateFile(cDeviceViewModel.mzUpdateFilePath);
                // Incompatible file: the user is warned and the method returns normally, so a
                // batch goes on to the next device.
                if (!await CUpdate.bfnUpdateIsCompatibleWithDevice(cDeviceViewModel.mDevice, cDeviceViewModel.mUpdateFile))
                {
                    mLogger.Info("Updatefile passt nicht zum Device");

                    mzStatus = MyResources.StatusUpdateCancelled;
                    MessageBox.Show(MyResources.MessageUpdateFileError, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                mzStatus = "Update " + cDeviceViewModel.mzAddress + " ..";
                cDeviceViewModel.mzUpdateStatus = MyResources.DeviceStatusRunning;
                cDeviceViewModel.mForeground = Colors.Olive.ToString();
                // The update runs on a pool thread and reports progress through vfnUpdateProgress;
                // the result is the firmware version the device reports once the update has
                // finished.
                var zFirmwareVersionOnDevice = await Task.Run(async () => await mUpdate.xfnUpdateDevice(mBus!, cDeviceViewModel.mDevice!, cDeviceViewModel.mzAddress, cDeviceViewModel.mUpdateFile, uApduLength, uRetries, new Progress<CProgress>(i => vfnUpdateProgress(i)), cCancellationToken));
                mLogger.Info("Firmware " + zFirmwareVersionOnDevice + " läuft jetzt auf dem Gerät " + cDeviceViewModel.mzAddress);

                // Expected version, taken from the update file's name.
                String zFirmwareVersionOfUpdateFile = CUpdateFile.zfnGetFirmwareVersionFromUpdateFileName(cDeviceViewModel.mzUpdateFilePath);

                // Firmwareversionen vergleichen
                if (zFirmwareVersionOnDevice == zFirmwareVersionOfUpdateFile)
                {
                    // Six-second pause before reconnecting, giving the device time to come back
                    // after installation.
                    await Task.Delay(6000);

                    // Reconnect mit Timeout
                    await Task.Run(async () => await xfnConnectDevice(cDeviceViewModel, cCancellationToken));

                    // The row is looked up again by address after the reconnect; Single throws if
                    // the address is no longer listed exactly once.
                    DeviceViewModel cDeviceModel = mDevices.Where(d => d.mzAddress == cDeviceViewModel.mzAddress).Single();

                    // Files that need a factory reset get their own success text.
                    if (cDeviceViewModel.mUpdateFile.bfnUpdateRequiresFactoryReset())
                    {
                        cDeviceModel.mzUpdateStatus = MyResources.DeviceStatusFactoryResetSuccess;
                    }
                    else 
                    {
                        cDeviceModel.mzUpdateStatus = MyResources.DeviceStatusSuccess; 
                    }
                    cDeviceModel.mForeground = Colors.Green.ToString();
                    mzStatus = MyResources.StatusUpdateEnd;
                }
                else
                {
                    // Mismatched versions mean the update did not take effect; the row turns red
                    // and the method returns normally.
                    mLogger.Warn("Update fehlgeschlagen. Update nicht richtig installiert");
                    mzStatus = MyResources.StatusUpdateError;
                    cDeviceViewModel.mzUpdateStatus = MyResources.DeviceStatusFailed;
                    cDeviceViewModel.mForeground = Colors.Red.ToString();

                    if (cDeviceViewModel.mUpdateFile.bfnUpdateRequiresFactoryReset())
                    {
                        cDeviceViewModel.mzUpdateStatus = MyResources.DeviceStatusFactoryResetFailed;
                    }
                }
            }
            catch (Exception cException) when (cException.Message == "Verbindung zum Device nach Update installation fehlgeschlagen. Device manuell prüfen.")
            {
                // This failure is reported here and not rethrown, so in a batch the remaining
                // devices still get updated.
                mLogger.Warn("Fehler beim Update: " + cException.Message);
                mzStatus = MyResources.StatusUpdateError;                
                cDeviceViewModel.mzUpdateStatus = MyResources.DeviceStatusFactoryResetFailed;
                cDeviceViewModel.mForeground = Colors.Orange.ToString();
                MessageBox.Show(MyResources.MessageDeviceConnectionAfterUpdateInstallation, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            catch (Exception cException) when (cException.Message == "DeviceConnectionAfterFactoryReset")
            {
                // Rethrown after marking the row, so xfnUpdateDevices ends the whole batch and
                // shows its factory-reset message.
                mLogger.Warn("Fehler beim Update: " + cException.Message);
                mzStatus = MyResources.StatusUpdateError;                
                cDeviceViewModel.mzUpdateStatus = MyResources.DeviceStatusFactoryResetFailed;
                cDeviceViewModel.mForeground = Colors.Red.ToString();

                throw;
            }
            catch (Exception cException) when (cException.Message == "Cancel" || cException.Message == "A task was canceled.")
            {
                // Cancellation is recognised by the library's "Cancel" message or the default
                // TaskCanceledException text; the rethrow lets the batch loop mark the devices
                // still waiting.
                mLogger.Info("Update wurde vom User abgebrochen");
                mzStatus = MyResources.StatusUpdateCancelled;
                cDeviceViewModel.mzUpdateStatus = MyResources.DeviceStatusCancelled;
                cDeviceViewModel.mForeground = Colors.Orange.ToString();

                throw;
            }
            catch (Exception cException)
            {
                // Every other failure is logged and passed up to the caller.
                mLogger.Error("Fehler beim Update: " + cException.Message);
                throw;
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mInfoCommand { get; }
        private void vfnInfo()
        {
            // Opens the window only when none is open, so repeated clicks keep one instance.
            if (mInfoWindow == null)
            {

                mInfoWindow = new CInfoWindow
                {
                    Owner = Application.Current.MainWindow,
                    DataContext = Application.Current.MainWindow.DataContext
                };
                mInfoWindow.Show();
                // The Closing handler clears the reference so the next command opens a fresh
                // window.
                mInfoWindow.Closing += new CancelEventHandler(vfnInfoWindowClosing);
            }
        }

        private void vfnInfoWindowClosing(object? sender, CancelEventArgs e)
        {
            mInfoWindow = null;
        }

        /// <summary>
        /// Tells each listed command to re-run its CanExecute predicate; needed after every change
        /// to the busy flags, the connection state or the selected device.
        /// </summary>
        private void vfnUpdateCommandsCanExecute()
        {
            mRefreshInterfacesCommand.NotifyCanExecuteChanged();

            mConnectBusCommand.NotifyCanExecuteChanged();
            mDisconnectBusCommand.NotifyCanExecuteChanged();

            mSelectKeyringFileCommand.NotifyCanExecuteChanged();
            mResetKeyringFileCommand.NotifyCanExecuteChanged();

            mManualUpdateCommand.NotifyCanExecuteChanged();
            mShowManualUpdatePopupCommand.NotifyCanExecuteChanged();

            mShowDeviceInfoCommand.NotifyCanExecuteChanged();

            mCheckDeviceConnectionCommand.NotifyCanExecuteChanged();

            mDeleteDevicesCommand.NotifyCanExecuteChanged();
            mDeleteAllDevicesCommand.NotifyCanExecuteChanged();
            mDeleteDisabledDevicesCommand.NotifyCanExecuteChanged();

            mRefreshDevicesCommand.NotifyCanExecuteChanged();
            mUpdateDevicesCommand.NotifyCanExecuteChanged();
            mCancelUpdateCommand.NotifyCanExecuteChanged();

            mOpenChangelogCommand.NotifyCanExecuteChanged();
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mOpenManualCommand { get; }
        /// <summary>
        /// Opens the manual file with its associated application. If that fails it retries once
        /// with the resource text read under the English culture, then restores the thread
        /// cultures.
        /// </summary>
        private void vfnOpenManual()
        {
            mLogger.Debug("Öffne Handbuch");

            ProcessStartInfo cProcessInfo = new();

            try
            {
                // A relative resource path is resolved against the current working directory;
                // UseShellExecute lets the shell pick the program for the file type.
                cProcessInfo.FileName = Path.GetFullPath(MyResources.ManualPath);
                cProcessInfo.UseShellExecute = true;

                mLogger.Info("Handbuch " + cProcessInfo.FileName + " wird geöffnet");
                Process.Start(cProcessInfo);
            }
            catch (Exception cException)
            {
                mLogger.Info("Handbuch " + cProcessInfo.FileName + " nicht gefunden, öffne default");

                // Both cultures are saved so the finally block can restore them whatever the retry
                // does.
                CultureInfo cOldCultInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                CultureInfo cOldCultInfoUI = System.Threading.Thread.CurrentThread.CurrentUICulture;

                try
                {
                    // Switching the thread culture before reading MyResources.ManualPath again is
                    // the only thing that changes between the first attempt and the retry.
                    CultureInfo cCultInfo = CultureInfo.CreateSpecificCulture("en");
                    System.Threading.Thread.CurrentThread.CurrentCulture = cCultInfo;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = cCultInfo;

                    cProcessInfo = new();
                    cProcessInfo.FileName = Path.GetFullPath(MyResources.ManualPath);
                    cProcessInfo.UseShellExecute = true;

                    mLogger.Info("Handbuch " + cProcessInfo.FileName + " wird geöffnet");
                    Process.Start(cProcessInfo);
                }
                catch (Exception)
                {
                    // If the retry also fails, the message of the first exception is logged,
                    // followed by a warning to the user.
                    mLogger.Error("Fehler beim öffnen des Handbuchs: " + cException.Message);
                    MessageBox.Show(MyResources.MessageManualError, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = cOldCultInfo;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = cOldCultInfoUI;
                }
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mShowDeviceInfoCommand { get; }
        private void vfnShowDeviceInfo()
        {
            mLogger.Debug("Öffne Geräteinfo");
            // Only one device-info window at a time; a second request is logged and ignored.
            if (mDeviceInfoWindow == null)
            {
                mDeviceInfoWindow = new DeviceInfoWindow
                {
                    Owner = Application.Current.MainWindow,
                    DataContext = Application.Current.MainWindow.DataContext
                };
                mDeviceInfoWindow.Show();
                mDeviceInfoWindow.Closing += new CancelEventHandler(vfnClosingDeviceInfo);
            }
            else
            {
                mLogger.Debug("Geräteinfo bereits geöffnet");
            }
        }
        private void vfnClosingDeviceInfo(object? sender, CancelEventArgs e)
        {
            mLogger.Debug("Schließe Geräteinfo");
            mDeviceInfoWindow = null;
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mOpenChangelogCommand { get; }
        private async Task xfnOpenChangelog()
        {
            mLogger.Debug("Öffne Changelog");
            // Same single-instance handling as the device-info window, using mChangelogWindow.
            if (mChangelogWindow == null)
            {
                mChangelogWindow = new CChangelogWindow()
                {
                    Owner = Application.Current.MainWindow,
                    DataContext = Application.Current.MainWindow.DataContext
                };
                mChangelogWindow.Show();
                mChangelogWindow.Closing += new CancelEventHandler(vfnClosingChangelogWindow);
            }
            else
            {
                mLogger.Debug("Changelog bereits geöffnet");
            }
        }

        private void vfnClosingChangelogWindow(object? sender, CancelEventArgs e)
        {
            mLogger.Debug("Schließe Changelog");
            mChangelogWindow = null;
        }


        public CommunityToolkit.Mvvm.Input.RelayCommand mManualUpdateCommand { get; }
        public CommunityToolkit.Mvvm.Input.RelayCommand mShowManualUpdatePopupCommand { get; }
        /// <summary>
        /// Fills the manual update address from the selected row, opens the modal dialog (which
        /// edits mzManualUpdateAddress through the shared DataContext) and, on OK, updates that
        /// address.
        /// </summary>
        private async Task xfnShowManualUpdatePopup()
        {
            mLogger.Debug("Öffne Manuelles Update");

            if (mDevice is not null)
            {
                mzManualUpdateAddress = mDevice.mzAddress;
            }

            ManualUpdateDialog win = new ManualUpdateDialog()
            {
                Owner = Application.Current.MainWindow,
                DataContext = Application.Current.MainWindow.DataContext
            };

            if (win.ShowDialog() == true)
            {
                mLogger.Info("Starte Manuelles Update von " + mzManualUpdateAddress);

                await xfnUpdateDevice(mzManualUpdateAddress);
            }
            // Re-query command states after the dialog closes, whether or not an update ran.
            vfnUpdateCommandsCanExecute();
        }


        public CommunityToolkit.Mvvm.Input.RelayCommand mResetKeyringFileCommand { get; }
        /// <summary>
        /// Restores the "no keyring" text and drops the secure settings, including settings built
        /// from a password prompt, so the next connection is made without security unless a manual
        /// interface needs them.
        /// </summary>
        private void vfnResetKeyringFile()
        {
            mLogger.Debug("Entferne Schlüsselbund");
            mzKeyringFile = MyResources.NoKeyringFile;

            mSecureSettings = null;
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mDisconnectBusCommand { get; }
        /// <summary>
        /// Disposes the bus and marks every listed device as unusable while keeping the rows. The
        /// running flag blocks a second disconnect in the meantime.
        /// </summary>
        private async Task xfnDisconnectBus()
        {
            mLogger.Debug("Trenne Busverbindung");
            mbDisconnectBusRunning = true;
            vfnUpdateCommandsCanExecute();

            if (mBus is not null)
            {
                // Disposal is awaited before the field is cleared, so no other code sees a
                // half-closed bus through mBus.
                await mBus.xfnDispose();
                mBus = null;
                mDevice = null;

                // Rows stay visible but are disabled and deselected until a new connection and
                // rescan.
                vfnDisableAllDevices();

                mbBusIsConnected = false;

                mLogger.Info("Busverbindung getrennt");
            }
            else
            {
                mLogger.Debug("Busverbindung war bereits getrennt");
            }

            mbDisconnectBusRunning = false;
            vfnUpdateCommandsCanExecute();
        }
        public CommunityToolkit.Mvvm.Input.RelayCommand mConnectBusCommand { get; }
        /// <summary>
        /// Opens the bus through the selected interface, chosen by its runtime type, then seeds the
        /// device list with the interface's own address. Errors are matched by message text and
        /// shown to the user; the running flag is cleared at the end of every path except the
        /// password retry, whose nested call clears it itself.
        /// </summary>
        private async Task xfnConnectBus()
        {
            mLogger.Debug("Connect Bus Connection startet");
            mbConnectBusRunning = true;
            vfnUpdateCommandsCanExecute();

            try
            {
                // The selected interface is expected to be set; the connect command does not check
                // for null.
                if (mInterface!.mInterface is CUsbInterface cUsbInterface) 
                {
                    mLogger.Debug("Verbinde " + cUsbInterface.mzName);
                    // USB bus open; the two false arguments are passed through to CBus unchanged.
                    mBus = await CBus.xfnOpenBusUsb(cUsbInterface, false, false);

                    // The physical address the medium reports is stored on the interface, both as
                    // text and as the interface device's address array.
                    mInterface.mzDevicePhysicalAddress = mBus.mcMedium.zDeviceAddress;
                    mInterface.mDevice.maPhysicalAddress = mBus.mcMedium.cDeviceAddress.zToArray();

                    // Subscribe before any device work so a later drop of the connection reaches
                    // vfnBusConnectionChanged.
                    mBus.mEventBusStateChanged += vfnBusConnectionChanged;

                    // The previous device list is cleared only after the bus opened successfully.
                    mDevices.Clear();
                }
                else if (mInterface!.mInterface is CIpInterface cIpInterface)
                {
                    // Security is used only when a keyring was chosen. The check compares the
                    // displayed keyring name with the "no keyring" text.
                    CSecureSettings? cSecureSettings = null;
                    if (mzKeyringFile != MyResources.NoKeyringFile)
                    {
                        mLogger.Debug("Bus Verbindung wird secure hergestellt mit keyring file " + mzKeyringFile);
                        // The log shows the interface's IP address for routing and the gateway
                        // endpoint as address:port for other protocol types.
                        mLogger.Info("Verbinde mit " + cIpInterface.meProtocolType + " KNXnet/IP " + (cIpInterface.meProtocolType == IPROTOCOLTYPE.IPROUTING_UDP ? cIpInterface.mcIpAddress : cIpInterface.mcGatewayEndpoint.Address + ":" + cIpInterface.mcGatewayEndpoint.Port)  + " Secure Connection");

                        cSecureSettings = mSecureSettings;
                    }
                    else
                    {
                        mLogger.Debug("Bus Verbindung wird normal hergestellt");
                        mLogger.Info("Verbinde mit " + cIpInterface.meProtocolType + " KNXnet/IP " + (cIpInterface.meProtocolType == IPROTOCOLTYPE.IPROUTING_UDP ? cIpInterface.mcIpAddress : cIpInterface.mcGatewayEndpoint.Address + ":" + cIpInterface.mcGatewayEndpoint.Port));
                    }

                    mInterface.mzDeviceAddress = cIpInterface.mcIpAddress.ToString();

                    try
                    {
                        // Opening can fail in several ways, each identified by its exception
                        // message and answered with its own message box below.
                        mBus = await CBus.xfnOpenBusKnxIp(cIpInterface, cSecureSettings);

                        mInterface.mzDevicePhysicalAddress = mBus.mcMedium.zDeviceAddress;
                        mInterface.mDevice.maPhysicalAddress = mBus.mcMedium.cDeviceAddress.zToArray();

                        mBus.mEventBusStateChanged += vfnBusConnectionChanged;

                        mDevices.Clear();
                    }
                    catch (Exception cException) when (cException.Message == "GatewayScanInvalidSerialnumber")
                    {
                        // Each specific error shows its own message and then rethrows, so the
                        // exception continues into the outer catch chain of this method.
                        MessageBox.Show(MyResources.MessageInvalidKeyringFileSerialnumber, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        throw;
                    }
                    catch (Exception cException) when (cException.Message == "GatewayScanInvalidLength")
                    {
                        MessageBox.Show(MyResources.MessageInvalidKeyringFileLength, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        throw;
                    }
                    catch (Exception cException) when (cException.Message == "KnxSecureTooOld")
                    {
                        MessageBox.Show(MyResources.MessageKnxSecureTooOld, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        throw;
                    }
                    catch (Exception cException) when (cException.Message == "GatewayIsSecure")
                    {
                        MessageBox.Show(MyResources.MessageGatewayIsSecure, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        throw;
                    }
                    catch (Exception cException) when (cException.Message == "Failed to connect to")
                    {
                        MessageBox.Show(MyResources.MessageCheckInterfaceConnection, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        throw;
                    }
                    catch (Exception cException) when (cException.Message == "CouldNotReadTunnelAddresses")
                    {
                        MessageBox.Show(MyResources.MessageCouldNotReadTunnelAddresses, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        throw;
                    }
                    catch (Exception cException) when (cException.Message == "Cancel" || cException.Message == "A task was canceled.")
                    {
                        // User cancellation is only logged before it goes up to the outer
                        // handlers.
                        mLogger.Warn("Verbindung vom User abgebrochen");

                        throw;
                    }
                    catch (Exception cException)
                    {
                        MessageBox.Show(MyResources.MessageUnknownError, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);

                        throw;
                    }
                }
                else if (mInterface!.mInterface is CManualInterface cManualInterface)
                {
                    mLogger.Debug("Verbinde " + cManualInterface.mzName);
                    // Manual interfaces always receive mSecureSettings, whether or not a keyring
                    // file was chosen.
                    mBus = await CBus.xfnOpenBusKnxIp(cManualInterface, mSecureSettings);

                    mInterface.mzDevicePhysicalAddress = mBus.mcMedium.zDeviceAddress;
                    mInterface.mDevice.maPhysicalAddress = mBus.mcMedium.cDeviceAddress.zToArray();

                    mBus.mEventBusStateChanged += vfnBusConnectionChanged;

                    mDevices.Clear();
                }
                else
                {
                    // Any other interface type is rejected and handled by the final catch.
                    throw new Exception("Fehler: Interface nicht erkannt");
                }


                // For USB and IP interfaces the interface itself becomes the first row;
                // mDevices[0] is that row because the list was cleared just before.
                if (mInterface.mInterface is not CManualInterface)
                {
                    mDevices.Add(new DeviceViewModel(mInterface!.mzDevicePhysicalAddress!));
                    if (mBus.mcMedium is not CKnxMediaWiredUsb)
                    {
                        // On a medium other than wired USB, the interface row is listed but
                        // disabled.
                        mDevices[0].mbIsEnabled = false;
                    }
                    else
                    {
                        // On wired USB the row is flagged as the interface and automatic address
                        // assignment is switched on for the interface.
                        mInterface.mbAutoAssignAddresses = true;
                        mDevices[0].mbIsInterface = true;
                    }
                    mDevices[0].mzAddress = mInterface.mzDevicePhysicalAddress!;
                }

                mbBusIsConnected = true;
                // Kept for the line scan, which skips these tunnel addresses.
                maInterfaceTunnel = mBus.maTunnelAddresses;

                mLogger.Info("Busverbindung hergestellt");
            }
            catch (Exception cException) when (cException.Message == "GatewayScanOldSerial")
            {
                // Connection errors outside the specific cases above end up in one of the
                // following handlers, which log them or show a message; none of them rethrows.
                MessageBox.Show(MyResources.MessageSoftwareVersionTooOld, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }            
            catch (Exception cException) when (cException.Message == "IP-Interface invalid or not responding")
            {
                mLogger.Info("IP-Schnittstelle " + this.mInterface?.mInterface.mcIpAddress + " antwortet nicht");
            }
            catch (Exception cException) when (cException.Message.Contains("busConnect:"))
            {
                mLogger.Info("Verbindung zur IP-Schnittstelle " + this.mInterface?.mInterface.mcIpAddress + " wurde abgewiesen");
            }
            catch (Exception cException) when (cException.Message.Contains("Verify session failed: AccessDenied"))
            {
                MessageBox.Show(MyResources.MessageWrongPasswordEntered, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            catch (Exception cException) when (cException.Message == "PasswordRequired")
            {
                // A password-protected interface: the user is asked for the password, secure
                // settings are built from it alone, and connecting is tried again by a recursive
                // call.
                mLogger.Error("IP-Schnittstelle ist gesichert und benötigt ein Passwort, bitte eins eingeben");
                mzStatus = MyResources.StatusNoDevicesFound;

                PasswordDialog passwordDialog = new();
                passwordDialog.Owner = Application.Current.MainWindow;

                if (passwordDialog.ShowDialog() == true)
                {
                    mSecureSettings = new CSecureSettings(passwordDialog.Password);
                    // The early return skips the flag reset below because the nested call has
                    // already reset it; cancelling the dialog falls through to that reset instead.
                    await xfnConnectBus();
                    return;
                }
            }
            catch (Exception cException)
            {
                mLogger.Error("Verbinden der Busverbindung fehlgeschlagen: " + cException.Message);

                // For IP tunneling over UDP an unknown failure is shown as a protocol type
                // mismatch; all other cases get the generic error.
                if (mInterface?.mInterface is CIpInterface cIpInf && cIpInf.meProtocolType == IPROTOCOLTYPE.IPTUNNELING_UDP)
                {
                    MessageBox.Show(MyResources.MessageProtocolTypeMismatch, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(MyResources.MessageUnknownError, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            mbConnectBusRunning = false;
            vfnUpdateCommandsCanExecute();
        }

        public void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            mLogger.Debug("Beenden und settings speichern");
            // Application settings are written to disk only when the main window closes.
            Settings.Default.Save();
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mRefreshInterfacesCommand { get; }
        /// <summary>
        /// Clears the interface list and fills it from concurrent IP and USB discovery. A USB
        /// discovery failure is only logged, while an IP discovery failure ends in the outer catch.
        /// </summary>
        private async Task xfnRefreshInterfaces()
        {
            mLogger.Debug("Suche nach verfügbaren Schnittstellen");
            mbIsRefreshingInterfaces = true;
            vfnUpdateCommandsCanExecute();

            try
            {
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
                // The list is bound to the UI, so clearing and each later add go through the
                // dispatcher.
                mDispatcher.Invoke(() => { mInterfaces.Clear(); });

                // IP interfaces are appended in the order discovery yields them.
                Task cDiscoveryTask = Task.Run(async () =>
                {
                    await foreach (CIpInterface ip in CBus.xfnDiscoverIpInterfaces())
                    {
                        mLogger.Debug("IP Schnittstelle " + ip.mzName + " gefunden");
                        mDispatcher.Invoke(() => { mInterfaces.Add(new InterfaceViewModel(ip)); });
                    }
                });

                Task usbDiscoveryTask = Task.Run(async () =>
                {
                    await foreach (CUsbInterface usb in CBus.xfnDiscoverUsbInterfaces())
                    {
                        mLogger.Debug("USB Schnittstelle " + usb.mzName + " gefunden");
                        // USB interfaces are inserted at the front, so they appear above all IP
                        // entries in reverse discovery order: USB A then USB B gives B, A, then
                        // the IP list.
                        mDispatcher.Invoke(() => { mInterfaces.Insert(0, new InterfaceViewModel(usb)); });
                    }
                });



                // IP discovery is awaited first; a fault here jumps to the outer catch.
                await cDiscoveryTask;

                // If USB discovery fails, just log it
                try
                {
                    await usbDiscoveryTask;
                }
                catch (Exception cException)
                {
                    mLogger.Warn("DiscoverUsbInterfaces abgebrochen: " + cException.Message);
                }

                // If nothing was selected yet, the first entry, normally a USB interface, is
                // chosen; the refreshing flag is still set, so the setter leaves the popup open.
                if (mInterface is null && mInterfaces.Any())
                {
                    mInterface = mInterfaces.First();
                }
            }
            catch (Exception cException)
            {
                mLogger.Error("Suche nach Schnittstellen fehlgeschlagen: " + cException.Message);
            }
            finally
            {
                // Cleared in finally so command states recover even after a failed discovery.
                mbIsRefreshingInterfaces = false;
                vfnUpdateCommandsCanExecute();
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
            }

            mLogger.Info("Suche nach verfügbaren Schnittstellen abgeschlossen" + $" (Gefunden: {mInterfaces.Count})");
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mCheckDeviceConnectionCommand { get; }
        /// <summary>
        /// Validates the scan fields, then runs the line scan on a pool thread with a fresh
        /// cancellation source. Cancellation and other errors are reported here, and the busy flag
        /// is always cleared.
        /// </summary>
        private async Task xfnCheckDeviceConnection()
        {
            mLogger.Debug("Starte Linienscan");

            try
            {
                mzStatus = MyResources.StatusStartDeviceScan;
                mbIsBusyCheckingDevice = true;
                vfnUpdateCommandsCanExecute();

                // Invalid input leaves the message set by mbIsBadInput in the status bar and
                // undoes the busy flag at once.
                vfnCheckDeviceInput();
                if (mbIsBadInput)
                {
                    mbIsBusyCheckingDevice = false;
                    vfnUpdateCommandsCanExecute();
                    return;
                }

                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);

                // A new source, so cancelling an earlier operation does not affect this scan.
                mCancellationTokenSource = new CancellationTokenSource();

                await Task.Run(async () =>
                {
                    // Full addresses are built from the fields: line "1.1" with 1 and 255 gives
                    // "1.1.1" to "1.1.255".
                    await xfnScanLine(this.mScanLine + "." + this.mzDeviceAddressStart, this.mScanLine + "." + this.mzDeviceAddressEnd, mCancellationTokenSource.Token);
                });

                mzStatus = MyResources.StatusEndDeviceScan;
            }
            catch (TaskCanceledException cException)
            {
                // Only TaskCanceledException counts as a user abort here; other exceptions show
                // the connection warning.
                mLogger.Info("Scan vom Benutzer abgebrochen");
                mzStatus = MyResources.StatusLineScanAborted;
            }
            catch (Exception cException)
            {
                mLogger.Error("Start Scan fehlgeschlagen: " + cException.Message);
                MessageBox.Show(MyResources.MessageCheckDeviceConnection, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                mbIsBusyCheckingDevice = false;
                vfnUpdateCommandsCanExecute();
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
            }
        }
        /// <summary>
        /// Removes old rows of the scanned range, collects every answering address, then connects
        /// to each non-tunnel device one after another. Errors are logged and rethrown to
        /// xfnCheckDeviceConnection.
        /// </summary>
        private async Task xfnScanLine(String zAddressStart, String zAddressEnd, CancellationToken cancellationToken)
        {
            try
            {
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);

                // GetFileNameWithoutExtension drops the text after the last dot, so "1.1.5"
                // becomes "1.1"; start and end must belong to the same line.
                if (Path.GetFileNameWithoutExtension(zAddressStart) != Path.GetFileNameWithoutExtension(zAddressEnd))
                {
                    mbIsBadInput = true;
                    return;
                }

                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);

                CNetwork cNetwork = await mBus!.xfnGetNetwork();

                string line = Path.GetFileNameWithoutExtension(zAddressStart); 
                // The third dot-separated part is the device number: "1.1.255" gives 255.
                int endAddr = Int32.Parse(zAddressEnd.Split(".")[2]);
                int startAddr = Int32.Parse(zAddressStart.Split(".")[2]);
                // Rows on the same line whose number lies in the range are removed before
                // scanning, so found devices are not listed twice; rows outside the range stay.
                // Reverse works on a buffered copy, so removing while looping is allowed.
                foreach (DeviceViewModel device in mDevices.Reverse()) // Reverse to prevent error while removing item
                {
                    if (Path.GetFileNameWithoutExtension(device.mzAddress) == line)
                    {
                        int deviceAddr = Int32.Parse(device.mzAddress.Split(".")[2]);
                        if (deviceAddr >= startAddr && deviceAddr <= endAddr)
                        {
                            mDispatcher.Invoke(() => mDevices.Remove(mDevices.Where(d => d.mzAddress == device.mzAddress).Single()));
                        }
                    }
                }

                Stopwatch watch = new Stopwatch();
                watch.Start();

                uint uDeviceCounter = 0;

                mLogger.Info("Scan von Linie " + mScanLine + " Adressen " + zAddressStart + "-" + zAddressEnd + " gestartet");
                List<DeviceViewModel> devices = new List<DeviceViewModel>();
                // Addresses arrive as the scan finds them and are listed right away with empty
                // info; percent progress goes to vfnReportLineScanProgress.
                await foreach (String zIndividualAddress in cNetwork.xfnScanIndividualAddressRange(zAddressStart, zAddressEnd, new Progress<Int32>(i => vfnReportLineScanProgress(i)), cancellationToken))
                {
                    DeviceViewModel cDeviceModel = new DeviceViewModel(zIndividualAddress);
                    devices.Add(cDeviceModel);
                    mDispatcher.Invoke(() => mDevices.Add(cDeviceModel));
                }

                // Second pass: devices are read one at a time, after the scan has finished.
                foreach (DeviceViewModel device in devices)
                {
                    // Tunnel addresses belong to the interface; their product name stays null, so
                    // the device filter hides them, and they are not counted.
                    if ((maInterfaceTunnel is not null && maInterfaceTunnel.Contains(device.mzAddress)))
                    {
                        mLogger.Debug(device.mzAddress + " ist eine Tunneladresse");
                        device.mzProductName = null;
                    }
                    else
                    {
                        uDeviceCounter++;
                        // The token is read from the field on each call, so a cancel reaches the
                        // remaining devices through the early exit in xfnConnectDevice.
                        await xfnConnectDevice(device, mCancellationTokenSource.Token);
                    }
                    mDispatcher.Invoke(() => mDevicesView.Refresh());
                    mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
                }

                // Logs the elapsed TimeSpan followed by "s", together with the number of devices
                // that were read, tunnel addresses excluded.
                mLogger.Info($"Scan hat {watch.Elapsed}s gedauert und {uDeviceCounter} Geräte wurden gefunden");
            }
            catch (Exception cException)
            {
                mLogger.Error("Linienscan fehlgeschlagen: " + cException.Message);
                throw;
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mUpdateDevicesCommand { get; }
        /// <summary>
        /// Updates every selected row in reverse list order and leaves the bus interface's own row
        /// for last. Each device gets a new cancellation source; a cancel or a rethrown error ends
        /// the whole batch, and finally always clears the busy flag.
        /// </summary>
        private async Task xfnUpdateDevices()
        {
            mLogger.Debug("Starte Geräte Updates");

            mbIsBusyUpdatingDevices = true;
            muUpdateProgress = 0;
            mzTimeRemaining = "";
            vfnUpdateCommandsCanExecute();

            try
            {
                if (mDevices.Any(d => d.mbIsSelected == true))
                {
                    DeviceViewModel? busInterface = null;
                    // Detects whether the interface's own row is selected by comparing addresses;
                    // SingleOrDefault throws if that address is selected more than once.
                    if (mDevices.Where(d => d.mbIsSelected).Where(d => d.mzAddress == mInterface?.mInterface.mzIndividualAddress).SingleOrDefault() is DeviceViewModel)
                    {
                        mLogger.Info("Busschnittstelle " + mInterface?.mInterface.mzIndividualAddress + " soll geupdated werden");
                        busInterface = mDevices.Where(d => d.mbIsSelected).Where(d => d.mzAddress == mInterface?.mInterface.mzIndividualAddress).SingleOrDefault();
                        // Updating the interface needs confirmation; answering No ends the batch
                        // before any device is touched.
                        if (MessageBox.Show(MyResources.MessageInterfaceUpdate, this.mzMainWindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                        {
                            mbIsBusyUpdatingDevices = false;
                            vfnUpdateCommandsCanExecute();
                            return;
                        }
                    }

                    // Selecting a device with order number "1144" asks for confirmation; No ends
                    // the batch as well.
                    if (mDevices.Where(d => d.mbIsSelected).Count(d => d.mzOrderNumber == "1144") is not 0)
                    {
                        if (MessageBox.Show(MyResources.MessageSynOhrSdCard, this.mzMainWindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                        {
                            mbIsBusyUpdatingDevices = false;
                            vfnUpdateCommandsCanExecute();
                            return;
                        }
                    }

                    // All selected rows, the interface row included, show "waiting" in grey until
                    // their turn.
                    foreach (DeviceViewModel device in mDevices.Where(d => d.mbIsSelected))
                    {
                        device.mzUpdateStatus = MyResources.DeviceStatusWaiting;
                        device.mForeground = Colors.DarkGray.ToString();
                    }

                    if (busInterface != null)
                    {
                        busInterface.mzUpdateStatus = MyResources.DeviceStatusWaiting;
                        busInterface.mForeground = Colors.DarkGray.ToString();
                    }

                    // Update not on busInterface
                    try
                    {
                        // Non-interface rows only, in reverse list order; a new source per device
                        // means a cancel stops the update that is running at that moment.
                        foreach (DeviceViewModel device in mDevices.Where(d => d.mbIsSelected).Where(d => d.mzAddress != mInterface?.mInterface.mzIndividualAddress).Reverse())
                        {
                            mCancellationTokenSource = new CancellationTokenSource();

                            // Slow update sets a fixed APDU length; otherwise 0 is passed.
                            UInt16 uApduLength = 0;
                            if (mbSlowUpdate)
                            {
                                uApduLength = uSlowUpdateApduLength;
                            }

                            mLogger.Info("Starte Update von " + device.mzAddress);
                            // Errors other than cancellation go up to the outer handlers and stop
                            // the batch.
                            await xfnStartUpdate(device, uApduLength, uDefaultRetriesForUpdate, mCancellationTokenSource.Token);
                            mLogger.Info("Update von " + device.mzAddress + " abgeschlossen");
                        }
                    }
                    catch (Exception cException) when (cException.Message == "Cancel" || cException.Message == "A task was canceled.")
                    {
                        // The device being updated was already marked by xfnStartUpdate; only rows
                        // still waiting are switched to cancelled here.
                        foreach (DeviceViewModel device in mDevices.Where(d => d.mbIsSelected && d.mzUpdateStatus == MyResources.DeviceStatusWaiting))
                        {
                            device.mzUpdateStatus = MyResources.DeviceStatusCancelled;
                            device.mForeground = Colors.Orange.ToString();
                        }
                        mLogger.Info("Update wurde vom User abgebrochen");
                        mzStatus = MyResources.StatusUpdateCancelled;
                        // Returning inside try still runs the finally block, which clears the busy
                        // flag.
                        return;
                    }

                    // BusInterface zum Schluss updaten
                    if (busInterface is not null)
                    {
                        // The interface row is updated last with the same APDU rule and its own
                        // cancellation source.
                        try
                        {
                            mzStatus = "Update " + busInterface.mzAddress + " " + busInterface.mzProductName;
                            busInterface.mzUpdateStatus = MyResources.DeviceStatusRunning;
                            busInterface.mForeground = Colors.Olive.ToString();

                            mCancellationTokenSource = new CancellationTokenSource();

                            UInt16 uApduLength = 0;
                            if (mbSlowUpdate)
                            {
                                uApduLength = uSlowUpdateApduLength;
                            }

                            mLogger.Info("Starte Busschnittstellenupdate " + busInterface.mzAddress);
                            await xfnStartUpdate(busInterface, uApduLength, uDefaultRetriesForUpdate, mCancellationTokenSource.Token);

                            mLogger.Info("Busschnittstellenupdate " + busInterface.mzAddress + " abgeschlossen");
                        }
                        catch (Exception cException) when (cException.Message == "Cancel" || cException.Message == "A task was canceled.")
                        {
                            busInterface.mzUpdateStatus = MyResources.DeviceStatusCancelled;
                            busInterface.mForeground = Colors.Orange.ToString();
                            mLogger.Info("Update wurde vom User abgebrochen");
                            mzStatus = MyResources.StatusUpdateCancelled;
                            return;
                        }
                    }

                    mzStatus = MyResources.StatusUpdateCompleted;
                    mLogger.Info("Alle Updates abgeschlossen");
                }
                else
                {
                    mzStatus = MyResources.StatusNoDeviceSelected;
                    mLogger.Info("kein Device zum Updaten gewählt!");
                }
            }
            catch (Exception cException) when (cException.Message == "DeviceConnectionAfterFactoryReset")
            {
                // A failed connection after a factory reset, rethrown by xfnStartUpdate, ends the
                // batch with its own message.
                mLogger.Error("Update fehlgeschlagen: " + cException.Message);
                mzStatus = MyResources.StatusUpdateCancelled;
                MessageBox.Show(MyResources.MessageFactoryResetFail, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception cException)
            {
                // Any other rethrown error ends the batch with the generic message.
                mLogger.Error("Update fehlgeschlagen: " + cException.Message);
                MessageBox.Show(MyResources.MessageUnknownError, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                mbIsBusyUpdatingDevices = false;
                vfnUpdateCommandsCanExecute();
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mDeleteDeviceCommand { get; }
        private void vfnDeleteDevice()
        {
            // Removes the selected row; the command predicate keeps mDevice non-null when this
            // runs.
            mDevices.Remove(mDevice!);
        }
        public CommunityToolkit.Mvvm.Input.RelayCommand mDeleteDevicesCommand { get; }
        public void vfnDeleteDevices()
        {
            // Reverse buffers the collection first, so removing items does not break the loop.
            foreach (DeviceViewModel device in mDevices.Reverse()) // Reverse to prevent error while removing item
            {
                if (device.mbIsSelected)
                {
                    mDevices.Remove(device);
                }
            }
        }
        public CommunityToolkit.Mvvm.Input.RelayCommand mDeleteAllDevicesCommand { get; }
        public void vfnDeleteAllDevices()
        {
            foreach (DeviceViewModel device in mDevices.Reverse()) // Reverse to prevent error while removing item
            {
                mDevices.Remove(device);
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mDeleteDisabledDevicesCommand { get; }
        private void vfnDeleteDisabledDevices()
        {
            // Where plus Reverse is fully buffered before the first removal, so the source
            // collection can change during the loop.
            foreach (DeviceViewModel device in mDevices.Where(d => !d.mbIsEnabled).Reverse()) // Reverse to prevent error while removing item
            {
                mDevices.Remove(device);
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mRefreshDevicesCommand { get; }
        /// <summary>
        /// Re-reads every listed device: each one is disabled and deselected, then reconnected on a
        /// pool thread. Only a successful reconnect re-enables a row, so unreachable devices stay
        /// disabled.
        /// </summary>
        private async Task xfnRefreshDevices()
        {
            mLogger.Debug("Neu auslesen der gefundenen Geräte");
            mzStatus = MyResources.StatusRefreshDevices;
            mbIsBusyCheckingDevice = true;
            vfnUpdateCommandsCanExecute();
            try

            {
                mCancellationTokenSource = new CancellationTokenSource();
                // Reverse buffers the list; rows are read from the last to the first.
                foreach (DeviceViewModel device in mDevices.Reverse())
                {
                    // Selection is cleared as well, so no stale row is part of the next batch
                    // update.
                    device.mbIsEnabled = false;
                    device.mbIsSelected = false;
                                      
                    // mScanLine appears only in the log text; the connection uses the row's full
                    // address.
                    mLogger.Debug("Reading " + mScanLine + "." + device.mzAddress);
                    mzStatus = MyResources.StatusRefreshDevices + device.mzAddress.ToString();
                    await Task.Run(async () =>
                    {
                        await xfnConnectDevice(device, mCancellationTokenSource.Token);
                    });
                }

                mzStatus = MyResources.StatusRefreshDevicesEnd;
            }
            catch (TaskCanceledException cException)
            {
                // Cancellation normally ends in xfnConnectDevice's early return; this handler
                // covers a TaskCanceledException that still reaches this level.
                mLogger.Info("Neu auslesen vom Benutzer abgebrochen");
                mzStatus = MyResources.StatusLineScanAborted;
            }
            catch (Exception cException)
            {
                mLogger.Error("Neu auslesen fehlgeschlagen: " + cException.Message);
                mzStatus = MyResources.StatusLineScanAborted;
                MessageBox.Show(MyResources.MessageCheckDeviceConnection, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                mbIsBusyCheckingDevice = false;
                vfnUpdateCommandsCanExecute();
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mSelectKeyringFileCommand { get; }
        /// <summary>
        /// Both the file dialog and the password dialog must be confirmed; cancelling either one
        /// leaves the previous keyring and secure settings unchanged.
        /// </summary>
        private async Task xfnSelectKeyringFile()
        {
            OpenFileDialog openFileDlg = new();
            // Only .knxkeys files are offered.
            openFileDlg.Filter = "Keyring files (*.knxkeys)|*.knxkeys";

            if (openFileDlg.ShowDialog() == true)
            {
                PasswordDialog passwordDialog = new();
                passwordDialog.Owner = Application.Current.MainWindow;

                if (passwordDialog.ShowDialog() == true)
                {
                    // The full path is stored, while the property getter shows only the file name.
                    mzKeyringFile = openFileDlg.FileName;

                    mSecureSettings = new CSecureSettings(openFileDlg.FileName, passwordDialog.Password);
                }
            }
        }

        public CommunityToolkit.Mvvm.Input.RelayCommand mCancelUpdateCommand { get; }
        /// <summary>
        /// Cancels the current token source and resets the progress display; the running operation
        /// notices the cancel and clears its own busy flag.
        /// </summary>
        private async Task xfnCancelUpdate()
        {
            mCancellationTokenSource.Cancel();
            muUpdateProgress = 0;
            mzTimeRemaining = "";
            vfnUpdateCommandsCanExecute();
        }

        /// <summary>
        /// Raised by the bus on state changes. On "Closed" it cancels running work, clears the two
        /// busy flags, warns the user and disconnects through the UI dispatcher.
        /// </summary>
        private void vfnBusConnectionChanged(Object? sender, EventArgs e)
        {
            mLogger.Info("Busconnection changed: " + mBus!.mzConnectionState);
            if (mBus!.mzConnectionState == "Closed")
            {
                // Busy flags are cleared directly so the commands become usable again even if the
                // cancelled operation has not finished yet.
                mCancellationTokenSource.Cancel();
                mbIsBusyCheckingDevice = false;
                mbIsBusyUpdatingDevices = false;

                mDispatcher.Invoke(() => MessageBox.Show(MyResources.MessageBusConnectionClosed, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning));
                // Invoke with an async lambda returns at the lambda's first await, so the
                // disconnect finishes on the UI thread afterwards.
                mDispatcher.Invoke(async () => await xfnDisconnectBus());
            }
        }

        private bool _mbDeviceFilter;
        public bool mbDeviceFilter
        {
            get => _mbDeviceFilter;
            set
            {
                SetProperty(ref _mbDeviceFilter, value);
                // Toggling the filter refreshes the view so every row is checked again.
                mDispatcher.Invoke(() => mDevicesView.Refresh());
            }
        }

        /// <summary>
        /// Handler attached to mDevicesViewSource.Filter in the constructor.
        /// </summary>
        public FilterEventHandler mDeviceFilter;

        private bool bfnDeviceFilter(object item)
        {
            if (!mbDeviceFilter)
            {
                return true;
            }

            return !String.IsNullOrEmpty((item as DeviceViewModel)!.mzProductName);
        }

        /// <summary>
        /// Filter off accepts every row. Filter on accepts only rows with a non-empty product name,
        /// so tunnel addresses and unread devices are hidden; an item that is not a DeviceViewModel
        /// gives null and is rejected.
        /// </summary>
        public void vfnDeviceFilter(object sender, FilterEventArgs e)
        {
            if (!mbDeviceFilter)
            {
                e.Accepted = true;
                return;
            }

            e.Accepted = !String.IsNullOrEmpty((e.Item as DeviceViewModel)?.mzProductName);
        }

        private ObservableCollection<DeviceViewModel> _mDevices = new();
        public ObservableCollection<DeviceViewModel> mDevices
        {
            get => _mDevices;
            // The collection object is kept for the whole lifetime; the view source was bound to
            // this instance in the constructor.
            private set => SetProperty(ref _mDevices, value);
        }


        public ICollectionView mDevicesView { get; private set; }
        public CollectionViewSource mDevicesViewSource { get; private set; }

        private DeviceViewModel? _mDevice;
        public DeviceViewModel? mDevice
        {
            get => _mDevice;
            set
            {
                // Changing the selected row re-queries commands, since manual update, device info
                // and delete depend on it.
                SetProperty(ref _mDevice, value);
                vfnUpdateCommandsCanExecute();
            }
        }

        private bool _mbExpertOptions = false;
        public bool mbExpertOptions
        {
            get => _mbExpertOptions;
            set
            {
                SetProperty(ref _mbExpertOptions, value);
            }
        }

        /// <summary>
        /// Expert APDU length as text, default "54"; parsed only by xfnUpdateDevice when expert
        /// options are on.
        /// </summary>
        private String? _mzApduLength = "54";
        public String? mzApduLength
        {
            get => _mzApduLength;
            set => SetProperty(ref _mzApduLength, value);
        }

        /// <summary>
        /// Expert retry count as text, starting from the default retry constant.
        /// </summary>
        private String? _mzRetries = uDefaultRetriesForUpdate.ToString();
        public String? mzRetries
        {
            get => _mzRetries;
            set => SetProperty(ref _mzRetries, value);
        }

        /// <summary>
        /// Default for the manual update dialog; xfnShowManualUpdatePopup overwrites it with the
        /// selected row's address.
        /// </summary>
        private String? _mzManualUpdateAddress = "1.1.1"; 
        public String? mzManualUpdateAddress
        {
            get => _mzManualUpdateAddress;
            set => SetProperty(ref _mzManualUpdateAddress, value);
        }

        private CUpdate mUpdate;

        /// <summary>
        /// Manual update of one listed address: the user picks a file, the device is reconnected to
        /// refresh its info, then xfnStartUpdate runs with default or expert settings. A failure on
        /// the interface's own address is shown as a factory-reset failure; other failures mark the
        /// row red.
        /// </summary>
        private async Task xfnUpdateDevice(String deviceAddress)
        {
            mLogger.Debug("Update von " + deviceAddress + " gestartet");
            mbIsBusyUpdatingDevices = true;
            muUpdateProgress = 0;
            mzTimeRemaining = "";
            vfnUpdateCommandsCanExecute();
            mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);

            DeviceViewModel? deviceViewModel = null;

            try
            {
                OpenFileDialog openFileDlg = new();
                openFileDlg.Filter = MyResources.OpenUpdateFileFilter;
                openFileDlg.Title = MyResources.OpenUpdateFileTitle;

                // Cancelling the file dialog does nothing else; finally still clears the busy
                // flag.
                if (openFileDlg.ShowDialog() == true)
                {
                    mCancellationTokenSource = new CancellationTokenSource();
                    // Single throws if the address is not listed, for example a typed address that
                    // was never scanned. That reaches the outer catch with deviceViewModel still
                    // null and shows the manual-update-failed message.
                    deviceViewModel = mDevices.Where(d => d.mzAddress == deviceAddress).Single();

                    // Reconnecting first refreshes the device info that the compatibility check in
                    // xfnStartUpdate relies on.
                    await Task.Run(async () =>
                    {
                        await xfnConnectDevice(deviceViewModel, mCancellationTokenSource.Token);
                    });

                    deviceViewModel.mzUpdateFilePath = openFileDlg.FileName;

                    UInt16 uApduLength = 0;
                    UInt16 uRetries = uDefaultRetriesForUpdate;
                    // With expert options the text fields are parsed as UInt16: "abc" throws
                    // FormatException and "70000" throws OverflowException, both ending in the
                    // outer catch with the check-input message.
                    if (mbExpertOptions)
                    {
                        uApduLength = UInt16.Parse(mzApduLength);
                        uRetries = UInt16.Parse(mzRetries);
                    }
                    try
                    {
                        await xfnStartUpdate(deviceViewModel, uApduLength, uRetries, mCancellationTokenSource.Token);
                    }
                    catch (Exception cException) when (cException.Message == "Cancel" || cException.Message == "A task was canceled.")
                    {
                        deviceViewModel.mzUpdateStatus = MyResources.DeviceStatusCancelled;
                        deviceViewModel.mForeground = Colors.Orange.ToString();

                        mLogger.Info("Update wurde vom User abgebrochen");
                        mzStatus = MyResources.StatusUpdateCancelled;
                    }
                    catch (Exception cException)
                    {
                        // A failure on the interface's own address is shown as a factory-reset
                        // failure in orange without rethrowing; other failures go to the outer
                        // handler.
                        if (deviceViewModel.mzAddress == mInterface?.mInterface.mzIndividualAddress)
                        {
                            mLogger.Warn("Schnittstellenupdate fehlgeschlagen " + cException.Message);

                            mzStatus = MyResources.StatusUpdateEnd;
                            deviceViewModel.mzUpdateStatus = MyResources.DeviceStatusFactoryResetFailed;
                            deviceViewModel.mForeground = Colors.Orange.ToString();

                            MessageBox.Show(MyResources.MessageFactoryResetFail, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            catch (Exception cException)
            {
                mLogger.Error("Fehler beim Update: " + cException.Message);
                mzStatus = MyResources.StatusUpdateError;
                if (deviceViewModel != null)
                {
                    deviceViewModel.mzUpdateStatus = MyResources.DeviceStatusFailed;
                    deviceViewModel.mForeground = Colors.Red.ToString();

                    MessageBox.Show(MyResources.MessageCheckInput, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(MyResources.MessageManualUpdateFailed, this.mzMainWindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                mbIsBusyUpdatingDevices = false;
                vfnUpdateCommandsCanExecute();
                mDispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
            }
        }

        private String? _mzTimeRemaining = "";
        public String? mzTimeRemaining
        {
            get => _mzTimeRemaining;
            set => SetProperty(ref _mzTimeRemaining, value);
        }

        private Double _muUpdateProgress = 0d;
        /// <summary>
        /// Any value strictly between 0 and 100 marks something as in progress; 0 and 100 clear it,
        /// so 42 shows the progress indicator and 100 hides it.
        /// </summary>
        public Double muUpdateProgress
        {
            get => _muUpdateProgress;
            set
            {
                SetProperty(ref _muUpdateProgress, value);

                if (value == 0d || value == 100d)
                {
                    mbSomethingInProgress = false;
                }
                else
                {
                    mbSomethingInProgress = true;
                }
            }
        }

        /// <summary>
        /// Update progress callback. A remaining time of 1 hour 2 minutes 5 seconds shows as
        /// "(01:02:05) "; at 100 percent the status switches to installing.
        /// </summary>
        private void vfnUpdateProgress(CProgress cProgress)
        {
            mzTimeRemaining = "(" + cProgress.mcEstimatedUpdateTimeRemaining.ToString("hh':'mm':'ss") + ") ";
            muUpdateProgress = cProgress.muProgress;

            if (cProgress.muProgress == 100)
                mzStatus = MyResources.StatusInstallingUpdate;
        }

        private bool _mbSomethingInProgress = false;
        public bool mbSomethingInProgress
        {
            get => _mbSomethingInProgress;
            set => SetProperty(ref _mbSomethingInProgress, value);
        }

        /// <summary>
        /// Used after disconnecting: rows stay listed but cannot be selected for an update until
        /// they are read again.
        /// </summary>
        private void vfnDisableAllDevices()
        {
            foreach (DeviceViewModel device in mDevices)
            {
                device.mbIsEnabled = false;
                device.mbIsSelected = false;
            }
        }

        private String? _mzStatus = MyResources.StatusOverview;
        public String? mzStatus
        {
            get => _mzStatus;
            set => SetProperty(ref _mzStatus, value);
        }

        private String? _mzKeyringFile = MyResources.NoKeyringFile;
        public String? mzKeyringFile
        {
            // Only the part after the last backslash is returned: "C:\Keys\site.knxkeys" gives
            // "site.knxkeys". xfnConnectBus compares this returned value with the "no keyring"
            // text.
            get => _mzKeyringFile?.Split("\\").Last();
            set => SetProperty(ref _mzKeyringFile, value);
        }
    }
}
