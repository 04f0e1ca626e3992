/*
 * Drives the main window by restoring persisted settings into bindable properties, exposing the
 * window's actions as ReactiveUI commands and holding a list of dismissible notifications. State
 * is shared through the static Settings model. The view model reads it at construction and copies
 * its own values back in SaveSettings, which the receiver-name, base-folder and integration-offer
 * actions call. Construction ends by creating the UDP listener and a REST API that is given this
 * instance. Other code calls back through the public methods to show the security code and
 * received-file notices. Shutdown stops both services under a three-second exit deadline.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DragonDrop.Models;
using DragonDrop.Modules.FileSystem;
using DragonDrop.Modules.Linux;
using DragonDrop.Modules.Settings;
using DragonDrop.Modules.Network;
using DragonDrop.Locale;
using ReactiveUI;

namespace DragonDrop.ViewModels;

public class MainWindowViewModel : ReactiveObject
{
    #region Private properties

    private bool _showSecurityCode = false;
    private bool _showDesktopIntegrationOffer = false;
    private bool _desktopIntegrationInstalled = false;    
    private UDP_Listener _listener;    
    private RestAPI _restAPI;    
    /// <summary>
    /// These defaults stay in effect only when no settings file is loaded.
    /// </summary>
    private int _windowWidth = 310;
    private int _windowHeight = 300;
    private string _receiverName = "DragonDrop";
    /// <summary>
    /// Field initializers run before the constructor body, so this takes the model's value from
    /// before LoadSettings. The constructor overwrites it if loading succeeds.
    /// </summary>
    private string _baseFolder = Settings.SettingsModel.BaseFolder;
    private string _securityCode = "";
    private bool _editReceiverName = true;

    #endregion  

    #region Public properties

    /// <summary>
    /// Each item carries its own dismiss command, which removes that item from this collection.
    /// </summary>
    public ObservableCollection<FileNotificationItem> FileNotifications { get; } = [];

    /// <summary>
    /// Read once at construction and never refreshed.
    /// </summary>
    public bool IsAppImage { get; } = DesktopIntegration.IsAvailable;

    /// <summary>
    /// Settings are loaded before anything else, so the properties, the desktop-integration
    /// decision and the later SaveSettings calls all see stored values instead of defaults.
    /// </summary>
    public MainWindowViewModel()
    {
        // restore in memory values from saved settings
        if (Settings.LoadSettings())
        {
            WindowWidth = Settings.SettingsModel.WindowWidth;
            WindowHeight = Settings.SettingsModel.WindowHeight;
            ReceiverName = Settings.SettingsModel.ReceiverName;
            BaseFolder = Settings.SettingsModel.BaseFolder;
        }

        if (DesktopIntegration.IsAvailable) // refresh the .desktop entry if it still exists but the AppImage moved
        {
            // Re-pointing runs before IsInstalled is read, so the installed flag reflects the
            // refreshed entry.
            DesktopIntegration.RepointIfMoved();
            _desktopIntegrationInstalled = DesktopIntegration.IsInstalled;
            // The offer bar appears only when integration is absent and the user has never
            // accepted or declined it. After the first answer it stays hidden even if the
            // integration is later removed.
            _showDesktopIntegrationOffer = !_desktopIntegrationInstalled && !Settings.SettingsModel.DesktopIntegrationOffered;
        }
        
        // A snapshot taken once; addresses that change while the app runs are not picked up.
        IpAddresses = new ObservableCollection<string>(AddressUtils.GetHostIpAddresses());
        EditReceiverNameCmd = ReactiveCommand.CreateFromTask(SaveReceiverName);
        SetBaseFolderCmd = ReactiveCommand.CreateFromTask(SetBaseFolder);
        ShowFilesCmd = ReactiveCommand.CreateFromTask(ShowFiles);
        HideSecurityCodeCmd = ReactiveCommand.Create(HideSecurityCode);
        ClearAllNotificationsCmd = ReactiveCommand.Create(() => { FileNotifications.Clear(); });
        AcceptDesktopIntegrationCmd = ReactiveCommand.Create(() => { SetDesktopIntegration(true); });
        DeclineDesktopIntegrationCmd = ReactiveCommand.Create(DeclineDesktopIntegration);
        ToggleDesktopIntegrationCmd = ReactiveCommand.Create(() => { SetDesktopIntegration(!_desktopIntegrationInstalled); });

        // The services are created last, after every command and property is ready, because the
        // REST API receives this view model and may call back into it.
        _listener = new UDP_Listener();
        _restAPI = new RestAPI(this);
    }

    #endregion

    #region Settings Properties

    public int WindowWidth
    {
        get => _windowWidth;
        set => this.RaiseAndSetIfChanged(ref _windowWidth, value);
    }

    public int WindowHeight
    {
        get => _windowHeight;
        set => this.RaiseAndSetIfChanged(ref _windowHeight, value);
    }

    public string ReceiverName
    {
        get => _receiverName;
        set => this.RaiseAndSetIfChanged(ref _receiverName, value);
    }

    public string SecurityCode
    {
        get => _securityCode;
        set => this.RaiseAndSetIfChanged(ref _securityCode, value);
    }

    public string BaseFolder
    {
        get => _baseFolder;
        set => this.RaiseAndSetIfChanged(ref _baseFolder, value);
    }    

    public bool ShowSecurityCode
    {
        get => _showSecurityCode;
        set => this.RaiseAndSetIfChanged(ref _showSecurityCode, value);
    }

    public bool ShowDesktopIntegrationOffer
    {
        get => _showDesktopIntegrationOffer;
        set => this.RaiseAndSetIfChanged(ref _showDesktopIntegrationOffer, value);
    }

    /// <summary>
    /// Computed from the installed flag with no setter, so code that changes that flag must raise
    /// the change for this property by hand.
    /// </summary>
    public string DesktopIntegrationMenuText =>
        _desktopIntegrationInstalled ? LocaleUI.TextRemoveFromApplicationsMenu : LocaleUI.TextAddToApplicationsMenu;
    
    public ICommand AcceptDesktopIntegrationCmd { get; }
    public ICommand DeclineDesktopIntegrationCmd { get; }
    public ICommand ToggleDesktopIntegrationCmd { get; }

    public bool EditReceiverNameActive
    {
        get => _editReceiverName;
        set => this.RaiseAndSetIfChanged(ref _editReceiverName, value);
    }

    public ObservableCollection<string> IpAddresses { get; set; }

    #endregion   

    # region Events

    public ICommand EditReceiverNameCmd { get; }
    public ICommand SetBaseFolderCmd { get; }
    public ICommand ShowFilesCmd { get; }
    public ICommand HideSecurityCodeCmd { get; }
    public ICommand ClearAllNotificationsCmd { get; }

    /// <summary>
    /// Toggles the edit state. Only the step that sets EditReceiverNameActive back to true stores
    /// the name and saves the settings; the other step just flips the flag.
    /// </summary>
    private Task SaveReceiverName()
    {
        if (EditReceiverNameActive)
        {
            EditReceiverNameActive = false;
        }
        else
        {
            EditReceiverNameActive = true;
            Settings.SettingsModel.ReceiverName = ReceiverName;
            // Writes the backing field directly, so no change notification is raised; the value is
            // the one just copied from ReceiverName.
            _receiverName = Settings.SettingsModel.ReceiverName;
            SaveSettings();
            Console.WriteLine("Edit Receiver Name");
        }
        return Task.CompletedTask;
    }

    private async Task SetBaseFolder()
    {
        try
        {
            // Without an initialized main window there is no top level to host the picker, so the
            // command does nothing.
            if (!Globals.winMainInit)
                return;

            var topLevel = TopLevel.GetTopLevel(Globals.winMain);
            if (topLevel == null)
                return;

            var localeTitle = LocaleRes.GetString("TextSelectBaseFolderDlgTitle") ?? "Select Base Folder";

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = localeTitle,
                AllowMultiple = false
            });

            // A cancelled picker returns an empty list. Returning inside the try also skips the
            // SaveSettings call below.
            if (folders.Count == 0)
                return;

            var folder = folders[0];
            // TryGetLocalPath can return null for storage items without a local path; the URI's
            // LocalPath is then used instead.
            BaseFolder = folder.TryGetLocalPath() ?? folder.Path.LocalPath;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            // The exception is rethrown, so SaveSettings is skipped and the failure propagates to
            // the ReactiveCommand.
            throw;
        }

        SaveSettings();
    }

    private Task ShowFiles()
    {
        try
        {
            // Uses the backing field, which holds the same value as BaseFolder.
            string folderPath = SpecialPaths.ValidatePlatformPath(_baseFolder);

            if (!Directory.Exists(folderPath))
            {
                // Folder doesn't exist — silent no-op.
                return Task.CompletedTask;
            }

            // With UseShellExecute set, starting a folder path hands it to the platform's default
            // handler instead of running it as a program.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = folderPath,
                UseShellExecute        = true,      // delegate to OS file-manager handler
                RedirectStandardOutput = false,
                CreateNoWindow         = false
            };

            System.Diagnostics.Process.Start(psi);
            
            Console.WriteLine("Show Files");
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the current window size, receiver name and base folder into the shared model, stamps
    /// the save time, then writes the whole model. Any other model fields are written with whatever
    /// they currently hold.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            // update settings
            Settings.SettingsModel.SaveTimestamp = DateTime.Now;
            Settings.SettingsModel.WindowWidth = WindowWidth;
            Settings.SettingsModel.WindowHeight = WindowHeight;
            Settings.SettingsModel.ReceiverName = ReceiverName;
            Settings.SettingsModel.BaseFolder = BaseFolder;

            Settings.SaveSettings();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }        
    }
    /// <summary>
    /// Installs or removes the desktop integration and
    /// refreshes the menu entry label. Failures surface as a single toast.
    /// </summary>
    private void SetDesktopIntegration(bool install)
    {
        // The result is checked only to decide on the failure notice. The installed flag is reread
        // from DesktopIntegration afterward so the menu label matches the real state even after a
        // partial failure.
        bool ok = install ? DesktopIntegration.Install() : DesktopIntegration.Remove();
        _desktopIntegrationInstalled = DesktopIntegration.IsInstalled;
        this.RaisePropertyChanged(nameof(DesktopIntegrationMenuText));

        if (!ok)
            FileNotifications.Add(new FileNotificationItem(LocaleUI.TextDesktopIntegrationFailed,
                ReactiveCommand.Create<Models.FileNotificationItem>(n => FileNotifications.Remove(n))));
        // Runs on success and on failure alike.
        MarkDesktopIntegrationOffered(); // either button acknowledges the offer — don't re-ask
    }

    /// <summary>
    /// Declines the offer: hides the bar and sets the one-time "don't ask again" flag.
    /// </summary>
    private void DeclineDesktopIntegration()
    {
        MarkDesktopIntegrationOffered();
    }

    /// <summary>
    /// Hides the bar every time but saves only when the flag first flips. Later toggles therefore
    /// do not rewrite the settings file through this path.
    /// </summary>
    private void MarkDesktopIntegrationOffered()
    {
        ShowDesktopIntegrationOffer = false;
        if (!Settings.SettingsModel.DesktopIntegrationOffered)
        {
            Settings.SettingsModel.DesktopIntegrationOffered = true;
            SaveSettings();
        }
    }

    private void HideSecurityCode()
    {
        ShowSecurityCode = false;
    }

    /// <summary>
    /// Public so outside code can raise the banner. Prefixes the stored code uppercased; for
    /// example a stored "ab12" shows as "Security code: AB12".
    /// </summary>
    public Task ShowLinkCode()
    {
        SecurityCode = "Security code: " + Settings.SettingsModel.SecurityCode.ToUpperInvariant();
        ShowSecurityCode = true;
        return Task.CompletedTask;
    }
    #endregion

    #region Notifications

    /// <summary>
    /// A null or empty application gives "Received report.pdf". An application such as "Browser"
    /// gives "Browser sent report.pdf". The dismiss command removes the very item it was created
    /// with.
    /// </summary>
    public void ShowFileReceivedNotification(string fileName, string application)
    {
        var notification = new FileNotificationItem(
            string.IsNullOrEmpty(application) ? $"Received {fileName}" : $"{application} sent {fileName}",
            ReactiveCommand.Create<FileNotificationItem>(n => FileNotifications.Remove(n)));
        FileNotifications.Add(notification);
    }

    #endregion

    /// <summary>
    /// The watchdog thread starts before the services are stopped, so a Stop call that blocks
    /// cannot keep the process alive past three seconds.
    /// </summary>
    public void Shutdown()
    {
        Console.WriteLine("Beginning shutdown...");

        // Hard deadline: if the runtime still has not exited gracefully after 3 s,
        // kill the process directly.
        var watchdog = new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(3));
            Console.WriteLine("Shutdown watchdog: forcing process exit.");
            // Flushed because Environment.Exit ends the process and console output still buffered
            // could otherwise be lost.
            Console.Out.Flush();
            Environment.Exit(0);
        })
        { IsBackground = true };
        watchdog.Start();

        _listener.Stop();
        _restAPI.Stop();
    }

    /// <summary>
    /// Looks up localized strings by key at runtime. SetBaseFolder falls back to an English title
    /// when a key is not found.
    /// </summary>
    private static ResourceManager LocaleRes =
            new ResourceManager("DragonDrop.Locale.LocaleUI", typeof(MainWindowViewModel).Assembly);
}
