/*
 * Runs the authenticator's single window: a lock screen that creates or unlocks an encrypted
 * vault, and an app view that lists TOTP accounts, refreshes their codes every second and
 * auto-locks after inactivity. Vault access, unlock attempts, backups and persistence go through
 * VaultService, preferences through SettingsService, and code generation through TotpService.
 * Accounts live in one ObservableCollection of view models that both lists show through a shared
 * filtered view; every edit (add, import, delete, drag reorder) changes that collection first and
 * then calls PersistAccounts to write it back. Settings-driven events are ignored until
 * InitializeState finishes, and all secrets in memory are dropped by LockApp.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalmeVex.Models;
using ZalmeVex.Services;
using ZalmeVex.ViewModels;
using ZXing;
using ZXing.Windows.Compatibility;
using DrawingIcon = System.Drawing.Icon;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using WinForms = System.Windows.Forms;

namespace ZalmeVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used when the stored auto-lock value is zero or negative, or matches no selector item.
        /// </summary>
        private const int DefaultAutoLockSeconds = 60;
        private const int MinPassphraseLength = 10;
        /// <summary>
        /// Used here only to show attempts left and in the report; the failed-attempt count and any
        /// wipe come from the vault service.
        /// </summary>
        private const int MaxFailedAttempts = 25;
        /// <summary>
        /// Card width limits and gap in device-independent pixels, used by
        /// OnAccountsPanelSizeChanged to pick a column count of at most MaxColumns.
        /// </summary>
        private const double MinCardWidth = 240;
        private const double MaxCardWidth = 320;
        private const double CardSpacing = 12;
        private const int MaxColumns = 4;
        private const string DefaultSubLine = "Built by vendor.example";
        private const string ThemeDark = "Dark";
        private const string ThemeLight = "Light";

        /// <summary>
        /// Column count and card width chosen by OnAccountsPanelSizeChanged; they start at 1 and
        /// MinCardWidth until the first size change.
        /// </summary>
        public static readonly DependencyProperty AccountColumnsProperty =
            DependencyProperty.Register(nameof(AccountColumns), typeof(int), typeof(MainWindow), new PropertyMetadata(1));
        public static readonly DependencyProperty CardWidthProperty =
            DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(MainWindow), new PropertyMetadata(MinCardWidth));

        public int AccountColumns
        {
            get => (int)GetValue(AccountColumnsProperty);
            set => SetValue(AccountColumnsProperty, value);
        }

        public double CardWidth
        {
            get => (double)GetValue(CardWidthProperty);
            set => SetValue(CardWidthProperty, value);
        }

        private readonly VaultService _vaultService = new();
        private readonly SettingsService _settingsService = new();
        /// <summary>
        /// The one list of account view models behind both AccountsList and SettingsAccountsList;
        /// its order is the order written to the vault.
        /// </summary>
        private readonly ObservableCollection<AccountViewModel> _accounts = new();
        private AppSettings _settings = new();
        private readonly DispatcherTimer _uiTimer = new();
        private readonly DispatcherTimer _statusTimer = new();
        /// <summary>
        /// Default view of _accounts, which both lists use since they bind the same collection, so
        /// the search filter applies to both.
        /// </summary>
        private ICollectionView? _accountsView;
        private WinForms.NotifyIcon? _trayIcon;
        /// <summary>
        /// True only while the window is hidden by a close-to-tray; the tray icon is visible
        /// exactly when this is set.
        /// </summary>
        private bool _isHiddenToTray;
        /// <summary>
        /// Set before a real close so OnWindowClosing lets it through instead of hiding to tray.
        /// </summary>
        private bool _isExiting;
        /// <summary>
        /// Last input time while unlocked; OnUiTick measures idle time from here.
        /// </summary>
        private DateTime _lastActivityUtc = DateTime.UtcNow;
        private DateTime _lastDeactivatedUtc = DateTime.UtcNow;
        /// <summary>
        /// Cleared on Deactivated so OnUiTick can also lock on time since the window lost focus.
        /// </summary>
        private bool _windowActive = true;
        /// <summary>
        /// Stays false until InitializeState ends, so the Checked and SelectionChanged events
        /// raised while settings are pushed into the controls don't save or apply anything.
        /// </summary>
        private bool _settingsReady;
        private Point _dragStartPoint;
        private AccountViewModel? _draggedAccount;
        private ListBoxItem? _dragSourceItem;
        private DragAdorner? _dragAdorner;
        private AdornerLayer? _dragAdornerLayer;
        private AccountViewModel? _dropTarget;
        /// <summary>
        /// Index the dragged item was last moved to during a drag; -1 means no move yet.
        /// </summary>
        private int _lastDragIndex = -1;

        public MainWindow()
        {
            InitializeComponent();
            // Both lists take the same collection, so they show the same accounts in the same
            // order.
            AccountsList.ItemsSource = _accounts;
            SettingsAccountsList.ItemsSource = _accounts;
            _accountsView = CollectionViewSource.GetDefaultView(_accounts);
            _accountsView.Filter = FilterAccount;

            SearchBox.TextChanged += (_, _) => RefreshFilter();
            BtnAdd.Click += (_, _) => ShowAddOverlay();
            BtnSettings.Click += (_, _) => ShowSettingsOverlay();
            BtnLock.Click += (_, _) => LockApp("Locked.");
            BtnCloseAdd.Click += (_, _) => HideAddOverlay();
            BtnClearAdd.Click += (_, _) => ClearAddInputs();
            BtnImportMig.Click += (_, _) => ImportMigration();
            BtnImportQr.Click += (_, _) => ImportQrImage();
            BtnAddManual.Click += (_, _) => AddManualAccount();
            BtnCloseSettings.Click += (_, _) => HideSettingsOverlay();
            BtnChangePassphrase.Click += (_, _) => ChangePassphrase();
            BtnExportBackup.Click += (_, _) => ExportBackup();
            BtnImportBackup.Click += (_, _) => ImportBackup();
            BtnDestroyVaultInSettings.Click += (_, _) => DestroyVault();
            BtnCopyAppHash.Click += (_, _) => CopyAppHash();
            BtnCopySecurityReport.Click += (_, _) => CopySecurityReport();
            BtnVerifyVault.Click += (_, _) => VerifyVaultIntegrity();
            BtnUnlock.Click += (_, _) => UnlockVault();
            BtnCreateVault.Click += (_, _) => CreateVault();
            BtnDestroyVault.Click += (_, _) => DestroyVault();
            UnlockPassphrase.KeyDown += OnUnlockKeyDown;
            ConfirmPassphrase.KeyDown += OnUnlockKeyDown;
            // Each Checked/Unchecked pair forwards the new state; the handlers return early until
            // _settingsReady is set.
            ChkMaskSecrets.Checked += (_, _) => ToggleMaskSecrets(true);
            ChkMaskSecrets.Unchecked += (_, _) => ToggleMaskSecrets(false);
            ChkCloseToTray.Checked += (_, _) => ToggleCloseToTray(true);
            ChkCloseToTray.Unchecked += (_, _) => ToggleCloseToTray(false);
            ChkStartWithWindows.Checked += (_, _) => ToggleStartWithWindows(true);
            ChkStartWithWindows.Unchecked += (_, _) => ToggleStartWithWindows(false);
            AutoLockSelector.SelectionChanged += (_, _) => ToggleAutoLock();
            ThemeSelector.SelectionChanged += (_, _) => ToggleTheme();
            AddOverlay.MouseDown += OverlayMouseDown;
            SettingsOverlay.MouseDown += OverlayMouseDown;
            // Any key, click, wheel or mouse move over the window counts as activity and resets
            // the idle timer, but only while unlocked.
            PreviewKeyDown += (_, _) => RegisterActivity();
            PreviewMouseDown += (_, _) => RegisterActivity();
            PreviewMouseWheel += (_, _) => RegisterActivity();
            PreviewMouseMove += (_, _) => RegisterActivity();
            Activated += (_, _) =>
            {
                _windowActive = true;
                RegisterActivity();
            };
            Deactivated += (_, _) =>
            {
                _windowActive = false;
                _lastDeactivatedUtc = DateTime.UtcNow;
            };
            // A maximize is undone at once, so the window never stays maximized.
            StateChanged += (_, _) =>
            {
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                }
            };
            Closing += OnWindowClosing;
            Closed += OnWindowClosed;

            // One-second tick drives code refresh, the countdown text and the auto-lock check.
            _uiTimer.Interval = TimeSpan.FromSeconds(1);
            _uiTimer.Tick += (_, _) => OnUiTick();
            _uiTimer.Start();

            _statusTimer.Interval = TimeSpan.FromSeconds(2);
            // One-shot: the tick stops the timer and restores the default sub-line, so a temporary
            // message from SetSubLine lasts two seconds after its latest call.
            _statusTimer.Tick += (_, _) =>
            {
                _statusTimer.Stop();
                SubLineText.Text = DefaultSubLine;
            };

            // Settings, tray icon and lock screen are set up on Loaded rather than in the
            // constructor.
            Loaded += (_, _) => InitializeState();
        }

        private void InitializeState()
        {
            // Settings are loaded before the controls are touched so ApplySettingsToUi has values
            // to show; the window always starts locked whether or not a vault exists.
            _settings = _settingsService.Load();
            ApplySettingsToUi();
            SetupTrayIcon();
            UpdateLockMetadata();

            if (_vaultService.VaultExists)
            {
                ShowUnlock();
            }
            else
            {
                ShowSetup();
            }

            LockGrid.Visibility = Visibility.Visible;
            AppGrid.Visibility = Visibility.Collapsed;
            SubLineText.Text = DefaultSubLine;
            TimeLeftText.Text = "--s";
            UpdateEmptyState();
            // Set last: everything above may fire control events, and they must not write settings
            // back while loading.
            _settingsReady = true;
        }

        private void ApplySettingsToUi()
        {
            ChkMaskSecrets.IsChecked = _settings.MaskSecrets;
            ChkCloseToTray.IsChecked = _settings.CloseToTray;
            ChkStartWithWindows.IsChecked = _settings.StartWithWindows;
            ApplyAutoLockSelection();
            // A blank stored theme means Dark; the selector treats index 1 as Light and index 0 as
            // Dark, matching the Content text ToggleTheme reads.
            var theme = string.IsNullOrWhiteSpace(_settings.Theme) ? ThemeDark : _settings.Theme!;
            ThemeSelector.SelectedIndex = string.Equals(theme, ThemeLight, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ApplyTheme(theme);
            UpdateSecretMaskForAll();
            UpdateSecurityInfo();
        }

        private void UpdateSecurityInfo()
        {
            var metadata = _vaultService.GetMetadata();
            // Display fallback only: if metadata reports no iteration count, 600000 is shown.
            var iterations = metadata.KdfIterations > 0 ? metadata.KdfIterations : 600000;
            KdfIterationsText.Text = $"• PBKDF2-HMAC-SHA256 ({iterations:N0} iterations)";
            var seconds = _settings.AutoLockSeconds > 0 ? _settings.AutoLockSeconds : DefaultAutoLockSeconds;
            AutoLockInfoText.Text = "• Auto-lock after " + FormatDuration(seconds);
            // Hashes the running executable on every call; shows "Unavailable" when ComputeAppHash
            // returns null.
            AppHashText.Text = ComputeAppHash() ?? "Unavailable";
            SecurityStatusText.Text = string.Empty;
        }

        private void SetupTrayIcon()
        {
            // Created hidden; UpdateTrayVisibility shows it only while the window is hidden to
            // tray.
            _trayIcon = new WinForms.NotifyIcon
            {
                Text = "ZalmeVex",
                Icon = LoadTrayIcon(),
                Visible = false
            };

            var menu = new WinForms.ContextMenuStrip();
            // Menu clicks are run through Dispatcher.Invoke so the window methods execute on the
            // window's dispatcher thread.
            menu.Items.Add("Open", null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
            menu.Items.Add("Lock", null, (_, _) => Dispatcher.Invoke(() => LockApp("Locked from tray.")));
            menu.Items.Add("Exit", null, (_, _) => Dispatcher.Invoke(ExitFromTray));
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        }

        /// <summary>
        /// Loads the icon from the packed application resources; any failure, or a missing stream,
        /// falls back to the stock application icon.
        /// </summary>
        private DrawingIcon LoadTrayIcon()
        {
            try
            {
                var info = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ZalmeVex.ico"));
                if (info?.Stream != null)
                {
                    using var icon = new DrawingIcon(info.Stream);
                    // The using disposes the icon built on the resource stream, so a clone is
                    // returned that outlives it.
                    return (DrawingIcon)icon.Clone();
                }
            }
            catch
            {
                // Fall back to the default application icon below.
            }

            return DrawingSystemIcons.Application;
        }

        /// <summary>
        /// With close-to-tray on, a close that isn't an exit is cancelled and the window is only
        /// hidden; the vault stays in its current state and the UI timer keeps running, so
        /// auto-lock still applies while hidden.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            if (_settings.CloseToTray && !_isExiting)
            {
                e.Cancel = true;
                Hide();
                _isHiddenToTray = true;
                UpdateTrayVisibility();
                return;
            }

            _isExiting = true;
        }

        /// <summary>
        /// Disposes the tray icon once the window is really closed so it doesn't linger in the
        /// notification area.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
        }

        private void RestoreFromTray()
        {
            _isHiddenToTray = false;
            Show();
            WindowState = WindowState.Normal;
            Activate();
            UpdateTrayVisibility();
        }

        /// <summary>
        /// _isExiting must be set before Close so OnWindowClosing doesn't cancel it and hide to
        /// tray again.
        /// </summary>
        private void ExitFromTray()
        {
            _isExiting = true;
            UpdateTrayVisibility();
            Close();
        }

        private void UpdateTrayVisibility()
        {
            if (_trayIcon == null)
            {
                return;
            }

            _trayIcon.Visible = _isHiddenToTray;
        }

        /// <summary>
        /// While locked it only shows "--s". While unlocked it locks when idle time or, if the
        /// window isn't active, time since deactivation reaches the auto-lock limit; example with
        /// 60 seconds: last input 61 s ago gives idle 61 &gt;= 60 and LockApp runs before any code
        /// is refreshed.
        /// </summary>
        private void OnUiTick()
        {
            if (!_vaultService.IsUnlocked)
            {
                TimeLeftText.Text = "--s";
                return;
            }

            var now = DateTime.UtcNow;
            var autoLock = _settings.AutoLockSeconds > 0 ? _settings.AutoLockSeconds : DefaultAutoLockSeconds;
            var idle = now - _lastActivityUtc;
            if (idle.TotalSeconds >= autoLock ||
                (!_windowActive && (now - _lastDeactivatedUtc).TotalSeconds >= autoLock))
            {
                LockApp("Auto-locked after inactivity.");
                return;
            }

            // Shows the seconds left in the current TOTP period, then recomputes all codes.
            TimeLeftText.Text = $"{TotpService.GetSecondsRemaining()}s";
            UpdateCodes();
        }

        private void RegisterActivity()
        {
            if (_vaultService.IsUnlocked)
            {
                _lastActivityUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Switches the lock panel to creating a vault: the confirm field and Create button are
        /// shown, Unlock and Destroy hidden; OnUnlockKeyDown uses the confirm panel's visibility to
        /// choose Create over Unlock.
        /// </summary>
        private void ShowSetup()
        {
            LockTitleText.Text = "Set up vault";
            LockDescText.Text = $"Create a passphrase (min {MinPassphraseLength} chars).";
            ConfirmPassphrasePanel.Visibility = Visibility.Visible;
            BtnCreateVault.Visibility = Visibility.Visible;
            BtnUnlock.Visibility = Visibility.Collapsed;
            BtnDestroyVault.Visibility = Visibility.Collapsed;
            SetLockMessage(string.Empty, false);
            UnlockPassphrase.Focus();
        }

        private void ShowUnlock()
        {
            LockTitleText.Text = "Unlock";
            LockDescText.Text = "Enter your passphrase to unlock the vault.";
            ConfirmPassphrasePanel.Visibility = Visibility.Collapsed;
            BtnCreateVault.Visibility = Visibility.Collapsed;
            BtnUnlock.Visibility = Visibility.Visible;
            BtnDestroyVault.Visibility = Visibility.Visible;
            SetLockMessage(string.Empty, false);
            UnlockPassphrase.Focus();
        }

        /// <summary>
        /// With no vault both counters show "--"; otherwise attempts left is MaxFailedAttempts
        /// minus failures, floored at 0, e.g. 25 - 3 = 22, and a count above 25 shows 0.
        /// </summary>
        private void UpdateLockMetadata()
        {
            var metadata = _vaultService.GetMetadata();
            if (!metadata.Exists)
            {
                AttemptsLeftText.Text = "--";
                LastUsedText.Text = "--";
                return;
            }

            var remaining = Math.Max(0, MaxFailedAttempts - metadata.FailedAttempts);
            AttemptsLeftText.Text = remaining.ToString(CultureInfo.InvariantCulture);
            LastUsedText.Text = FormatUtc(metadata.LastUsedUtc);
        }

        /// <summary>
        /// Parses a stored UTC timestamp with the invariant culture and shows it in local time as
        /// yyyy-MM-dd HH:mm; blank gives "Never" and text that doesn't parse is shown as stored.
        /// </summary>
        private static string FormatUtc(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Never";
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            {
                return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }

            return value ?? "Unknown";
        }

        /// <summary>
        /// Unlocks with the typed passphrase, loading the decrypted accounts on success; on failure
        /// it shows the service's message, switches to setup if the service reports the vault
        /// wiped, and refreshes the attempts counter.
        /// </summary>
        private void UnlockVault()
        {
            if (!_vaultService.VaultExists)
            {
                SetLockMessage("No vault found. Create one first.", true);
                return;
            }

            var passphrase = UnlockPassphrase.Password;
            if (string.IsNullOrWhiteSpace(passphrase))
            {
                SetLockMessage("Enter your passphrase.", true);
                return;
            }

            var result = _vaultService.TryUnlock(passphrase);
            // Both password boxes are cleared whatever the result, so a failed attempt must be
            // retyped.
            UnlockPassphrase.Password = string.Empty;
            ConfirmPassphrase.Password = string.Empty;

            if (result.Success && result.Payload != null)
            {
                LoadAccounts(result.Payload.Accounts);
                EnterApp();
                return;
            }

            if (result.VaultWiped)
            {
                ShowSetup();
            }

            SetLockMessage(result.Message, true);
            UpdateLockMetadata();
        }

        /// <summary>
        /// Checks length (counted in characters, whitespace included) and an exact ordinal match
        /// before asking the service for a new vault, then enters the app with the returned,
        /// typically empty, account list.
        /// </summary>
        private void CreateVault()
        {
            var pass = UnlockPassphrase.Password;
            var confirm = ConfirmPassphrase.Password;

            if (pass.Length < MinPassphraseLength)
            {
                SetLockMessage($"Passphrase must be at least {MinPassphraseLength} characters.", true);
                return;
            }

            if (!string.Equals(pass, confirm, StringComparison.Ordinal))
            {
                SetLockMessage("Passphrases do not match.", true);
                return;
            }

            var payload = _vaultService.CreateVault(pass);
            UnlockPassphrase.Password = string.Empty;
            ConfirmPassphrase.Password = string.Empty;
            LoadAccounts(payload.Accounts);
            EnterApp();
        }

        /// <summary>
        /// Common entry after unlock or create: hides the lock grid and any overlays, then
        /// refreshes filter, codes and empty state.
        /// </summary>
        private void EnterApp()
        {
            LockGrid.Visibility = Visibility.Collapsed;
            AppGrid.Visibility = Visibility.Visible;
            HideAddOverlay();
            HideSettingsOverlay();
            SubLineText.Text = DefaultSubLine;
            // IsUnlocked is now true, so this resets the idle clock; without it a stale
            // _lastActivityUtc from before the lock, say ten minutes old, would make the next tick
            // auto-lock at once.
            RegisterActivity();
            RefreshFilter();
            UpdateCodes();
            UpdateEmptyState();
            UpdateTrayVisibility();
        }

        /// <summary>
        /// Locks the service and drops every account view model and the search text, so no secrets
        /// or codes stay in the UI; the lock panel then shows Unlock or Setup depending on whether
        /// the vault file still exists.
        /// </summary>
        private void LockApp(string message)
        {
            _vaultService.Lock();
            _accounts.Clear();
            SearchBox.Text = string.Empty;
            HideAddOverlay();
            HideSettingsOverlay();

            AppGrid.Visibility = Visibility.Collapsed;
            LockGrid.Visibility = Visibility.Visible;

            SubLineText.Text = DefaultSubLine;
            TimeLeftText.Text = "--s";
            if (_vaultService.VaultExists)
            {
                ShowUnlock();
            }
            else
            {
                ShowSetup();
            }

            UpdateLockMetadata();
            // Shown as a normal, non-error message after the metadata refresh.
            SetLockMessage(message, false);
            UpdateEmptyState();
        }

        /// <summary>
        /// Shared by the lock screen and settings buttons; nothing happens unless the user answers
        /// Yes, after which the window returns to vault setup.
        /// </summary>
        private void DestroyVault()
        {
            var result = System.Windows.MessageBox.Show(
                "Destroy vault and delete all local encrypted data?",
                "Destroy vault",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            _vaultService.DestroyVault();
            _accounts.Clear();
            HideAddOverlay();
            HideSettingsOverlay();
            ShowSetup();
            UpdateLockMetadata();

            LockGrid.Visibility = Visibility.Visible;
            AppGrid.Visibility = Visibility.Collapsed;
            SetLockMessage("Vault destroyed.", false);
            SubLineText.Text = DefaultSubLine;
            UpdateEmptyState();
        }

        /// <summary>
        /// Recomputes every account's code; one account that throws shows "ERR" and the rest still
        /// update.
        /// </summary>
        private void UpdateCodes()
        {
            foreach (var account in _accounts)
            {
                try
                {
                    var code = TotpService.ComputeCode(account.Secret, account.Digits, account.Period, account.Algorithm);
                    account.CurrentCode = TotpService.FormatCode(code);
                }
                catch
                {
                    account.CurrentCode = "ERR";
                }
            }
        }

        private void RefreshFilter()
        {
            _accountsView?.Refresh();
            UpdateEmptyState();
        }

        /// <summary>
        /// Keeps every item when the trimmed search is blank; otherwise does a case-insensitive
        /// substring test over label, issuer and their display forms, e.g. query " MAIL " matches a
        /// label "work mail".
        /// </summary>
        private bool FilterAccount(object item)
        {
            if (item is not AccountViewModel account)
            {
                return false;
            }

            var query = (SearchBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            var haystack = $"{account.Label} {account.Issuer} {account.DisplayIssuer} {account.DisplayName}".ToLowerInvariant();
            return haystack.Contains(query.ToLowerInvariant());
        }

        private void UpdateEmptyState()
        {
            // Counts items that pass the filter, so the empty-state panels also show when a search
            // hides every account; the raw count is used only if the view is null.
            var hasItems = _accountsView?.Cast<object>().Any() ?? _accounts.Count > 0;
            EmptyState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            SettingsEmptySecrets.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Picks the largest column count, from 4 down, whose card width stays at least
        /// MinCardWidth, capped at MaxCardWidth. Example: ActualWidth 1000 gives 976 available; 4
        /// columns give 976/4 - 12 = 232 (too narrow), 3 give 313.33, so 3 columns of 313.33 and a
        /// list width of 3 x 325.33 = 976. At ActualWidth 200 no count fits, so it keeps 1 column
        /// of 240 and the list is clamped to 176.
        /// </summary>
        private void OnAccountsPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 24 pixels of the host width are kept out before dividing.
            var availableWidth = Math.Max(0, AccountsPanelHost.ActualWidth - 24);
            var columns = 1;
            var cardWidth = Math.Min(MaxCardWidth, Math.Max(MinCardWidth, availableWidth - CardSpacing));

            for (var test = MaxColumns; test >= 1; test--)
            {
                var candidateWidth = availableWidth / test - CardSpacing;
                if (candidateWidth >= MinCardWidth)
                {
                    columns = test;
                    cardWidth = Math.Min(MaxCardWidth, candidateWidth);
                    break;
                }
            }

            if (cardWidth < 0)
            {
                cardWidth = 0;
            }

            AccountColumns = columns;
            CardWidth = cardWidth;

            var neededWidth = columns * (cardWidth + CardSpacing);
            AccountsList.Width = Math.Min(availableWidth, neededWidth);
        }

        /// <summary>
        /// Replaces the whole list with fresh view models, applying the current mask setting to
        /// each before it is shown.
        /// </summary>
        private void LoadAccounts(IEnumerable<Account> accounts)
        {
            _accounts.Clear();
            foreach (var account in accounts)
            {
                var vm = new AccountViewModel(account);
                vm.UpdateSecretDisplay(_settings.MaskSecrets);
                _accounts.Add(vm);
            }
            UpdateEmptyState();
        }

        /// <summary>
        /// Writes the list in its current order, including drag reordering, to the vault; does
        /// nothing while locked.
        /// </summary>
        private void PersistAccounts()
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            // The view models are converted back to Account models, so only what ToAccount carries
            // is saved.
            var accounts = _accounts.Select(a => a.ToAccount()).ToList();
            _vaultService.SaveAccounts(accounts);
            RefreshFilter();
        }

        private void ShowAddOverlay()
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            // Inputs are cleared before each opening so earlier secrets and messages don't
            // reappear.
            ClearAddInputs();
            FadeInOverlay(AddOverlay);
        }

        private void HideAddOverlay()
        {
            FadeOutOverlay(AddOverlay);
        }

        private void ShowSettingsOverlay()
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            ClearSettingsInputs();
            // Refreshes iteration count, auto-lock text and app hash each time the settings open.
            UpdateSecurityInfo();
            FadeInOverlay(SettingsOverlay);
        }

        private void HideSettingsOverlay()
        {
            FadeOutOverlay(SettingsOverlay);
        }

        /// <summary>
        /// Only a click whose original source is the backdrop grid itself closes an overlay; clicks
        /// inside the overlay content come from child elements and are ignored.
        /// </summary>
        private void OverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Grid grid && ReferenceEquals(e.OriginalSource, grid))
            {
                if (ReferenceEquals(grid, AddOverlay))
                {
                    HideAddOverlay();
                }
                else if (ReferenceEquals(grid, SettingsOverlay))
                {
                    HideSettingsOverlay();
                }
            }
        }

        /// <summary>
        /// Makes the overlay visible at opacity 0, then fades it in while sliding it up 8 pixels
        /// over 160 ms; a TranslateTransform is installed if none is present because the slide
        /// animates its Y.
        /// </summary>
        private void FadeInOverlay(UIElement overlay)
        {
            overlay.Visibility = Visibility.Visible;
            overlay.Opacity = 0;
            if (overlay.RenderTransform is not TranslateTransform tt)
            {
                tt = new TranslateTransform(0, 8);
                overlay.RenderTransform = tt;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease };
            var slide = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease };
            Storyboard.SetTarget(fade, overlay);
            Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTarget(slide, overlay);
            Storyboard.SetTargetProperty(slide, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));

            var sb = new Storyboard();
            sb.Children.Add(fade);
            sb.Children.Add(slide);
            sb.Begin();
        }

        /// <summary>
        /// Does nothing if the overlay isn't visible; otherwise fades from the current opacity to 0
        /// and slides down 8 pixels over 140 ms, collapsing the overlay only when the storyboard
        /// completes.
        /// </summary>
        private void FadeOutOverlay(UIElement overlay)
        {
            if (overlay.Visibility != Visibility.Visible)
            {
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fade = new DoubleAnimation(overlay.Opacity, 0, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
            var slide = new DoubleAnimation(0, 8, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
            Storyboard.SetTarget(fade, overlay);
            Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTarget(slide, overlay);
            Storyboard.SetTargetProperty(slide, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));

            var sb = new Storyboard();
            sb.Children.Add(fade);
            sb.Children.Add(slide);
            sb.Completed += (_, _) => overlay.Visibility = Visibility.Collapsed;
            sb.Begin();
        }

        private void ClearAddInputs()
        {
            MigInput.Text = string.Empty;
            ManualLabel.Text = string.Empty;
            ManualIssuer.Text = string.Empty;
            ManualSecret.Text = string.Empty;
            ManualDigits.SelectedIndex = 0;
            ManualAlgo.SelectedIndex = 0;
            ManualPeriod.SelectedIndex = 0;
            AddMessageText.Text = string.Empty;
            ImportDebugText.Text = string.Empty;
        }

        /// <summary>
        /// Builds one account from the manual fields: a blank label becomes "TOTP", digits other
        /// than 8 become 6 and periods other than 60 become 30 (e.g. 7 digits becomes 6), and the
        /// algorithm is normalized. Any exception in this path is shown as the add message.
        /// </summary>
        private void AddManualAccount()
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            try
            {
                var label = string.IsNullOrWhiteSpace(ManualLabel.Text) ? "TOTP" : ManualLabel.Text.Trim();
                var issuer = ManualIssuer.Text?.Trim() ?? string.Empty;
                var rawSecret = ManualSecret.Text?.Trim() ?? string.Empty;
                var digits = GetComboInt(ManualDigits, 6);
                var algo = GetComboText(ManualAlgo, "SHA-1");
                var period = GetComboInt(ManualPeriod, 30);

                if (string.IsNullOrWhiteSpace(rawSecret))
                {
                    SetAddMessage("Secret is required.", true);
                    return;
                }

                // The secret is normalized and then decoded; the decoded bytes are not kept, and
                // any exception from the decode ends in the catch below.
                var secret = CryptoUtil.NormalizeBase32(rawSecret);
                CryptoUtil.Base32Decode(secret);

                var account = new Account
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Label = label,
                    Issuer = issuer,
                    Secret = secret,
                    Digits = digits == 8 ? 8 : 6,
                    Period = period == 60 ? 60 : 30,
                    Algorithm = NormalizeAlgorithm(algo)
                };

                if (!AddAccount(account))
                {
                    SetAddMessage("Already exists.", true);
                    return;
                }

                PersistAccounts();
                // Only the secret field is cleared after a successful add; label, issuer and
                // options stay as typed.
                ManualSecret.Text = string.Empty;
                SetAddMessage("Added.", false);
            }
            catch (Exception ex)
            {
                SetAddMessage(ex.Message, true);
            }
        }

        /// <summary>
        /// Reads the pasted URI from the migration box and hands it to ImportFromUri, which also
        /// accepts a plain otpauth URI.
        /// </summary>
        private void ImportMigration()
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            try
            {
                var uri = MigInput.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(uri))
                {
                    SetAddMessage("Paste the otpauth-migration URI first.", true);
                    return;
                }

                ImportFromUri(uri);
            }
            catch (Exception ex)
            {
                SetAddMessage(ex.Message, true);
            }
        }

        /// <summary>
        /// Decodes a QR code from an image file with ZXing, trying rotations and a slower, more
        /// thorough search, and imports its text as a URI. A missing code, unreadable file or
        /// decode failure is shown in the add message.
        /// </summary>
        private void ImportQrImage()
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Import QR image",
                Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                using var bitmap = (System.Drawing.Bitmap)System.Drawing.Image.FromFile(dialog.FileName);
                var reader = new ZXing.Windows.Compatibility.BarcodeReader
                {
                    AutoRotate = true,
                    Options = new ZXing.Common.DecodingOptions
                    {
                        TryHarder = true
                    }
                };
                var result = reader.Decode(bitmap);
                if (result == null || string.IsNullOrWhiteSpace(result.Text))
                {
                    SetAddMessage("No QR code found in the image.", true);
                    return;
                }

                ImportFromUri(result.Text.Trim());
            }
            catch (Exception ex)
            {
                SetAddMessage(ex.Message, true);
            }
        }

        private void ImportFromUri(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                SetAddMessage("Paste a valid QR or otpauth URI.", true);
                return;
            }

            if (uri.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase))
            {
                var imported = GaMigrationParser.Parse(uri);
                // The doubled braces make the interpolated string keep literal {added} and
                // {skipped} for ImportAccounts to fill; a 5-account payload with 2 duplicates
                // gives "Imported: 3 added, 2 skipped, 5 in payload."
                ImportAccounts(imported, $"Imported: {{added}} added, {{skipped}} skipped, {imported.Count} in payload.");
                return;
            }

            if (uri.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            {
                if (TryParseOtpAuthUri(uri, out var account, out var err))
                {
                    ImportAccounts(new List<Account> { account }, "Imported: {added} added, {skipped} skipped.");
                    return;
                }

                SetAddMessage(err, true);
                return;
            }

            SetAddMessage("Unsupported QR content. Expected otpauth or otpauth-migration.", true);
        }

        /// <summary>
        /// Adds each account through the duplicate check, counting added and skipped, then saves
        /// once and fills the detail format's placeholders.
        /// </summary>
        private void ImportAccounts(IReadOnlyCollection<Account> items, string detailFormat)
        {
            var added = 0;
            var skipped = 0;

            foreach (var account in items)
            {
                if (AddAccount(account))
                {
                    added++;
                }
                else
                {
                    skipped++;
                }
            }

            // Saves even when nothing was added.
            PersistAccounts();
            ImportDebugText.Text = detailFormat
                .Replace("{added}", added.ToString(CultureInfo.InvariantCulture))
                .Replace("{skipped}", skipped.ToString(CultureInfo.InvariantCulture));
            SetAddMessage($"Imported {added} account(s).", false);
        }

        /// <summary>
        /// Accepts only otpauth URIs whose host is totp. The label is the unescaped path (e.g.
        /// "/Work%20Mail" gives "Work Mail", blank gives "TOTP") and is kept whole; issuer comes
        /// only from the query. Missing or unparsable digits and period default to 6 and 30 and are
        /// then clamped like manual entries. On failure account is a new empty Account and error
        /// holds the message.
        /// </summary>
        private bool TryParseOtpAuthUri(string uri, out Account account, out string error)
        {
            account = new Account();
            error = string.Empty;

            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            {
                error = "Invalid otpauth URI.";
                return false;
            }

            if (!string.Equals(parsed.Scheme, "otpauth", StringComparison.OrdinalIgnoreCase))
            {
                error = "Unsupported otpauth URI.";
                return false;
            }

            if (!string.Equals(parsed.Host, "totp", StringComparison.OrdinalIgnoreCase))
            {
                error = "Only TOTP QR codes are supported.";
                return false;
            }

            var label = Uri.UnescapeDataString(parsed.AbsolutePath.Trim('/'));
            var queryParts = ParseQuery(parsed.Query);

            if (!queryParts.TryGetValue("secret", out var secretRaw) || string.IsNullOrWhiteSpace(secretRaw))
            {
                error = "otpauth QR is missing the secret.";
                return false;
            }

            var issuer = queryParts.TryGetValue("issuer", out var issuerValue) ? issuerValue : string.Empty;
            var digits = queryParts.TryGetValue("digits", out var digitValue) && int.TryParse(digitValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var digitsParsed)
                ? digitsParsed
                : 6;
            var period = queryParts.TryGetValue("period", out var periodValue) && int.TryParse(periodValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var periodParsed)
                ? periodParsed
                : 30;
            var algorithm = queryParts.TryGetValue("algorithm", out var algorithmValue) ? algorithmValue : "SHA-1";

            var secret = CryptoUtil.NormalizeBase32(secretRaw);
            // Decode result is discarded; an exception here propagates to the caller's catch,
            // which shows its message.
            CryptoUtil.Base32Decode(secret);
            account = new Account
            {
                Id = Guid.NewGuid().ToString("N"),
                Label = string.IsNullOrWhiteSpace(label) ? "TOTP" : label,
                Issuer = issuer,
                Secret = secret,
                Digits = digits == 8 ? 8 : 6,
                Period = period == 60 ? 60 : 30,
                Algorithm = NormalizeAlgorithm(algorithm)
            };

            return true;
        }

        /// <summary>
        /// Splits a query string into a case-insensitive map, keeping the first value of a repeated
        /// key and splitting each pair at its first "=" only. Example:
        /// "?secret=AB&amp;Secret=CD&amp;x" gives secret = "AB" and x = "". Only percent escapes
        /// are decoded, so a "+" stays a "+".
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var raw = query.TrimStart('?');
            if (string.IsNullOrWhiteSpace(raw))
            {
                return map;
            }

            foreach (var part in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split('=', 2);
                var key = Uri.UnescapeDataString(pair[0]);
                var value = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty;
                if (!map.ContainsKey(key))
                {
                    map[key] = value;
                }
            }

            return map;
        }

        /// <summary>
        /// Rejects an account whose label matches ignoring case and whose secret matches exactly;
        /// the same secret under another label is accepted. New accounts go to the top of the list.
        /// </summary>
        private bool AddAccount(Account account)
        {
            var exists = _accounts.Any(a =>
                string.Equals(a.Label, account.Label, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.Secret, account.Secret, StringComparison.Ordinal));
            if (exists)
            {
                return false;
            }

            var vm = new AccountViewModel(account);
            vm.UpdateSecretDisplay(_settings.MaskSecrets);
            _accounts.Insert(0, vm);
            RefreshFilter();
            return true;
        }

        /// <summary>
        /// Validates the fields in order (unlocked, current not blank, new at least
        /// MinPassphraseLength, new equals confirm) before the service re-keys; fields are cleared
        /// only on success and service exceptions are shown as the message.
        /// </summary>
        private void ChangePassphrase()
        {
            if (!_vaultService.IsUnlocked)
            {
                SetSettingsMessage("Unlock first.", true);
                return;
            }

            var current = CurrentPassphrase.Password;
            var next = NewPassphrase.Password;
            var confirm = NewPassphraseConfirm.Password;

            if (string.IsNullOrWhiteSpace(current))
            {
                SetSettingsMessage("Enter your current passphrase.", true);
                return;
            }

            if (next.Length < MinPassphraseLength)
            {
                SetSettingsMessage($"Passphrase must be at least {MinPassphraseLength} characters.", true);
                return;
            }

            if (!string.Equals(next, confirm, StringComparison.Ordinal))
            {
                SetSettingsMessage("Passphrases do not match.", true);
                return;
            }

            try
            {
                _vaultService.ChangePassphrase(current, next);
                CurrentPassphrase.Password = string.Empty;
                NewPassphrase.Password = string.Empty;
                NewPassphraseConfirm.Password = string.Empty;
                SetSettingsMessage("Passphrase updated.", false);
            }
            catch (Exception ex)
            {
                SetSettingsMessage(ex.Message, true);
            }
        }

        /// <summary>
        /// Encrypts the in-memory account list, in display order, with a separate backup passphrase
        /// of at least MinPassphraseLength characters into a chosen file; a cancelled dialog leaves
        /// everything as is.
        /// </summary>
        private void ExportBackup()
        {
            if (!_vaultService.IsUnlocked)
            {
                SetSettingsMessage("Unlock first.", true);
                return;
            }

            var passphrase = BackupPassphrase.Password;
            if (passphrase.Length < MinPassphraseLength)
            {
                SetSettingsMessage($"Backup passphrase must be at least {MinPassphraseLength} characters.", true);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export encrypted backup",
                FileName = "ZalmeVex.backup.json",
                Filter = "ZalmeVex Backup (*.json)|*.json|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                _vaultService.ExportBackup(dialog.FileName, passphrase, _accounts.Select(a => a.ToAccount()).ToList());
                BackupPassphrase.Password = string.Empty;
                SetSettingsMessage("Backup exported.", false);
            }
            catch (Exception ex)
            {
                SetSettingsMessage(ex.Message, true);
            }
        }

        /// <summary>
        /// The decrypted backup replaces the whole account list rather than merging into it, and
        /// PersistAccounts then writes that list to the vault. A wrong passphrase or bad file
        /// leaves the list untouched, since the exception comes before LoadAccounts.
        /// </summary>
        private void ImportBackup()
        {
            if (!_vaultService.IsUnlocked)
            {
                SetSettingsMessage("Unlock first.", true);
                return;
            }

            var passphrase = ImportBackupPassphrase.Password;
            if (passphrase.Length < MinPassphraseLength)
            {
                SetSettingsMessage($"Backup passphrase must be at least {MinPassphraseLength} characters.", true);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Import encrypted backup",
                Filter = "ZalmeVex Backup (*.json)|*.json|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var imported = _vaultService.ImportBackup(dialog.FileName, passphrase);
                LoadAccounts(imported);
                PersistAccounts();
                ImportBackupPassphrase.Password = string.Empty;

                SetSettingsMessage("Backup imported.", false);
            }
            catch (Exception ex)
            {
                SetSettingsMessage(ex.Message, true);
            }
        }

        private void ClearSettingsInputs()
        {
            CurrentPassphrase.Password = string.Empty;
            NewPassphrase.Password = string.Empty;
            NewPassphraseConfirm.Password = string.Empty;
            BackupPassphrase.Password = string.Empty;
            ImportBackupPassphrase.Password = string.Empty;
            SettingsMessageText.Text = string.Empty;
        }

        /// <summary>
        /// Each toggle below returns early until _settingsReady, then saves all settings at once
        /// and applies the change.
        /// </summary>
        private void ToggleMaskSecrets(bool enabled)
        {
            if (!_settingsReady)
            {
                return;
            }
            _settings.MaskSecrets = enabled;
            _settingsService.Save(_settings);
            UpdateSecretMaskForAll();
        }

        private void ToggleCloseToTray(bool enabled)
        {
            if (!_settingsReady)
            {
                return;
            }

            _settings.CloseToTray = enabled;
            _settingsService.Save(_settings);
            UpdateTrayVisibility();
        }

        /// <summary>
        /// The startup registration is attempted first; the setting is saved only if that call
        /// returns without throwing.
        /// </summary>
        private void ToggleStartWithWindows(bool enabled)
        {
            if (!_settingsReady)
            {
                return;
            }

            try
            {
                _settingsService.SetStartWithWindows(enabled);
                _settings.StartWithWindows = enabled;
                _settingsService.Save(_settings);
                SetSettingsMessage(enabled ? "Startup enabled." : "Startup disabled.", false);
            }
            catch (Exception ex)
            {
                SetSettingsMessage(ex.Message, true);
            }
        }

        private void ToggleAutoLock()
        {
            if (!_settingsReady)
            {
                return;
            }

            // The seconds come from the selected item's Tag, not its text; e.g. a Tag of "300"
            // stores 300 and shows "5 minutes".
            var value = GetComboTagSeconds(AutoLockSelector, DefaultAutoLockSeconds);
            _settings.AutoLockSeconds = value;
            _settingsService.Save(_settings);
            SetSettingsMessage("Auto-lock set to " + FormatDuration(value) + ".", false);
            AutoLockInfoText.Text = "• Auto-lock after " + FormatDuration(value);
        }

        /// <summary>
        /// Selects the item whose Tag equals the stored seconds (non-positive means 60). With no
        /// match, the first item is selected and 60 is set in memory but not saved here. Setting
        /// SelectedIndex fires ToggleAutoLock, which is ignored during InitializeState.
        /// </summary>
        private void ApplyAutoLockSelection()
        {
            var target = _settings.AutoLockSeconds <= 0 ? DefaultAutoLockSeconds : _settings.AutoLockSeconds;
            for (var i = 0; i < AutoLockSelector.Items.Count; i++)
            {
                if (AutoLockSelector.Items[i] is ComboBoxItem item &&
                    int.TryParse(item.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
                    value == target)
                {
                    AutoLockSelector.SelectedIndex = i;
                    return;
                }
            }

            AutoLockSelector.SelectedIndex = 0;
            _settings.AutoLockSeconds = DefaultAutoLockSeconds;
        }

        private void ToggleTheme()
        {
            if (!_settingsReady)
            {
                return;
            }

            // The theme is taken from the selected item's text; anything other than Light,
            // ignoring case, means Dark.
            var selected = (ThemeSelector.SelectedItem as ComboBoxItem)?.Content?.ToString();
            var theme = string.Equals(selected, ThemeLight, StringComparison.OrdinalIgnoreCase) ? ThemeLight : ThemeDark;
            _settings.Theme = theme;
            _settingsService.Save(_settings);
            ApplyTheme(theme);
        }

        /// <summary>
        /// Replaces the window-level brush and gradient resources for the chosen theme; elements
        /// that look these keys up dynamically pick up the new brushes, and the two glow elements
        /// get theme-specific opacities.
        /// </summary>
        private void ApplyTheme(string theme)
        {
            var light = string.Equals(theme, ThemeLight, StringComparison.OrdinalIgnoreCase);

            SetBrushResource("TextBrush", light ? Color.FromRgb(28, 34, 51) : Color.FromRgb(238, 241, 255));
            SetBrushResource("MutedBrush", light ? Color.FromRgb(90, 101, 122) : Color.FromRgb(170, 178, 213));
            SetBrushResource("CardBrush", light ? Color.FromRgb(255, 255, 255) : Color.FromRgb(18, 22, 34));
            SetBrushResource("SurfaceBrush", light ? Color.FromArgb(18, 0, 0, 0) : Color.FromArgb(26, 255, 255, 255));
            SetBrushResource("InputBrush", light ? Color.FromRgb(255, 255, 255) : Color.FromArgb(26, 255, 255, 255));
            SetBrushResource("SectionBrush", light ? Color.FromRgb(243, 246, 251) : Color.FromRgb(21, 26, 39));
            SetBrushResource("OverlayBrush", light ? Color.FromArgb(102, 0, 0, 0) : Color.FromArgb(153, 0, 0, 0));
            SetBrushResource("LineBrush", light ? Color.FromRgb(212, 220, 232) : Color.FromRgb(42, 58, 82));
            SetBrushResource("AccentBrush", light ? Color.FromRgb(47, 111, 237) : Color.FromRgb(122, 162, 255));
            SetBrushResource("DangerBrush", light ? Color.FromRgb(217, 75, 75) : Color.FromRgb(255, 107, 107));
            SetBrushResource("OkBrush", light ? Color.FromRgb(31, 169, 113) : Color.FromRgb(93, 227, 141));
            SetBrushResource("ButtonBorderBrush", light ? Color.FromRgb(203, 213, 225) : Color.FromRgb(43, 59, 85));
            SetBrushResource("ButtonPrimaryBorderBrush", light ? Color.FromRgb(46, 89, 217) : Color.FromRgb(77, 110, 181));
            SetBrushResource("ButtonDangerBorderBrush", light ? Color.FromRgb(216, 74, 74) : Color.FromRgb(179, 74, 74));
            SetBrushResource("ScrollTrackBrush", light ? Color.FromArgb(20, 0, 0, 0) : Color.FromArgb(20, 255, 255, 255));
            SetBrushResource("ScrollThumbBrush", light ? Color.FromArgb(102, 47, 111, 237) : Color.FromArgb(76, 122, 162, 255));
            SetBrushResource("ScrollThumbHoverBrush", light ? Color.FromRgb(47, 111, 237) : Color.FromRgb(122, 162, 255));

            SetGradientResource("AppBackgroundBrush", CreateLinearGradient(
                new GradientStop(light ? Color.FromRgb(242, 245, 251) : Color.FromRgb(11, 13, 18), 0),
                new GradientStop(light ? Color.FromRgb(231, 238, 247) : Color.FromRgb(17, 24, 39), 0.5),
                new GradientStop(light ? Color.FromRgb(242, 245, 251) : Color.FromRgb(11, 13, 18), 1)));
            SetGradientResource("GlowLeftBrush", CreateRadialGradient(
                new GradientStop(light ? Color.FromRgb(143, 178, 255) : Color.FromRgb(122, 162, 255), 0),
                new GradientStop(light ? Color.FromRgb(242, 245, 251) : Color.FromRgb(0, 16, 24), 1)));
            SetGradientResource("GlowRightBrush", CreateRadialGradient(
                new GradientStop(light ? Color.FromRgb(111, 227, 165) : Color.FromRgb(93, 227, 141), 0),
                new GradientStop(light ? Color.FromRgb(242, 245, 251) : Color.FromRgb(0, 16, 24), 1)));
            SetGradientResource("CardGradientBrush", CreateLinearGradient(
                new GradientStop(light ? Color.FromRgb(255, 255, 255) : Color.FromRgb(20, 26, 43), 0),
                new GradientStop(light ? Color.FromRgb(244, 247, 253) : Color.FromRgb(15, 20, 34), 1)));
            SetGradientResource("CardHoverBrush", CreateLinearGradient(
                new GradientStop(light ? Color.FromRgb(241, 245, 251) : Color.FromRgb(27, 37, 64), 0),
                new GradientStop(light ? Color.FromRgb(231, 237, 247) : Color.FromRgb(18, 26, 43), 1)));
            SetGradientResource("ButtonNeutralBrush", CreateLinearGradient(
                new GradientStop(light ? Color.FromRgb(244, 247, 252) : Color.FromRgb(27, 36, 55), 0),
                new GradientStop(light ? Color.FromRgb(233, 238, 246) : Color.FromRgb(18, 26, 42), 1)));
            SetGradientResource("ButtonPrimaryBrush", CreateLinearGradient(
                new GradientStop(light ? Color.FromRgb(58, 111, 242) : Color.FromRgb(42, 74, 134), 0),
                new GradientStop(light ? Color.FromRgb(46, 89, 217) : Color.FromRgb(30, 53, 100), 1)));
            SetGradientResource("ButtonDangerBrush", CreateLinearGradient(
                new GradientStop(light ? Color.FromRgb(244, 106, 106) : Color.FromRgb(106, 44, 44), 0),
                new GradientStop(light ? Color.FromRgb(222, 79, 79) : Color.FromRgb(74, 32, 32), 1)));
            SetGradientResource("ButtonGlowBrush", CreateLinearGradient(
                new GradientStop(light ? Color.FromArgb(34, 0, 0, 0) : Color.FromArgb(102, 255, 255, 255), 0),
                new GradientStop(light ? Color.FromArgb(0, 0, 0, 0) : Color.FromArgb(0, 255, 255, 255), 1)));

            GlowLeft.Opacity = light ? 0.18 : 0.25;
            GlowRight.Opacity = light ? 0.14 : 0.18;
        }

        /// <summary>
        /// Each call makes a new frozen brush; freezing makes it read-only, and the resource entry
        /// is swapped rather than edited.
        /// </summary>
        private void SetBrushResource(string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            Resources[key] = brush;
        }

        private void SetGradientResource(string key, GradientBrush brush)
        {
            brush.Freeze();
            Resources[key] = brush;
        }

        /// <summary>
        /// Stops are laid out diagonally from the top-left to the bottom-right corner of the filled
        /// area.
        /// </summary>
        private static LinearGradientBrush CreateLinearGradient(params GradientStop[] stops)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            foreach (var stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            return brush;
        }

        private static RadialGradientBrush CreateRadialGradient(params GradientStop[] stops)
        {
            var brush = new RadialGradientBrush();
            foreach (var stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            return brush;
        }

        private void UpdateSecretMaskForAll()
        {
            foreach (var account in _accounts)
            {
                account.UpdateSecretDisplay(_settings.MaskSecrets);
            }
        }

        /// <summary>
        /// Maps case-insensitive, trimmed names to the three supported spellings; e.g. "sha256"
        /// becomes "SHA-256", and anything unrecognized, null or blank becomes "SHA-1".
        /// </summary>
        private static string NormalizeAlgorithm(string algorithm)
        {
            var value = (algorithm ?? string.Empty).Trim().ToUpperInvariant();
            return value switch
            {
                "SHA-256" or "SHA256" => "SHA-256",
                "SHA-512" or "SHA512" => "SHA-512",
                _ => "SHA-1"
            };
        }

        /// <summary>
        /// Parses the selected item's Content as an integer; no selection or non-numeric content
        /// gives the fallback.
        /// </summary>
        private static int GetComboInt(ComboBox comboBox, int fallback)
        {
            if (comboBox.SelectedItem is ComboBoxItem item && int.TryParse(item.Content?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Same as GetComboInt but parses the item's Tag.
        /// </summary>
        private static int GetComboTagSeconds(ComboBox comboBox, int fallback)
        {
            if (comboBox.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return fallback;
        }

        private static string GetComboText(ComboBox comboBox, string fallback)
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
            {
                var value = item.Content?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return fallback;
        }

        /// <summary>
        /// Whole minutes are shown as minutes, anything else as seconds; e.g. 60 gives "1 minute",
        /// 300 "5 minutes", 90 "90 seconds", and zero or less "1 minute".
        /// </summary>
        private static string FormatDuration(int seconds)
        {
            if (seconds <= 0)
            {
                return "1 minute";
            }

            if (seconds % 60 == 0)
            {
                var minutes = seconds / 60;
                return minutes == 1 ? "1 minute" : $"{minutes} minutes";
            }

            return $"{seconds} seconds";
        }

        /// <summary>
        /// Colors come from the theme resources at call time; the brush is assigned directly, so a
        /// later theme change doesn't recolor a message already shown.
        /// </summary>
        private void SetLockMessage(string message, bool isError)
        {
            LockMessageText.Text = message ?? string.Empty;
            LockMessageText.Foreground = isError ? (Brush)FindResource("DangerBrush") : (Brush)FindResource("MutedBrush");
        }

        private void SetAddMessage(string message, bool isError)
        {
            AddMessageText.Text = message ?? string.Empty;
            AddMessageText.Foreground = isError ? (Brush)FindResource("DangerBrush") : (Brush)FindResource("MutedBrush");
        }

        private void SetSettingsMessage(string message, bool isError)
        {
            SettingsMessageText.Text = message ?? string.Empty;
            SettingsMessageText.Foreground = isError ? (Brush)FindResource("DangerBrush") : (Brush)FindResource("MutedBrush");
        }

        /// <summary>
        /// Copies the current executable's hash; a null hash or any clipboard exception is reported
        /// in the security status line.
        /// </summary>
        private void CopyAppHash()
        {
            var hash = ComputeAppHash();
            if (string.IsNullOrWhiteSpace(hash))
            {
                SecurityStatusText.Text = "Hash unavailable.";
                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(hash);
                SecurityStatusText.Text = "App hash copied.";
            }
            catch
            {
                SecurityStatusText.Text = "Copy failed.";
            }
        }

        private void CopySecurityReport()
        {
            try
            {
                System.Windows.Clipboard.SetText(BuildSecurityReport());
                SecurityStatusText.Text = "Security report copied.";
            }
            catch
            {
                SecurityStatusText.Text = "Copy failed.";
            }
        }

        private void VerifyVaultIntegrity()
        {
            if (!_vaultService.IsUnlocked)
            {
                SecurityStatusText.Text = "Unlock the vault first.";
                return;
            }

            var ok = _vaultService.ValidateVaultIntegrity();
            SecurityStatusText.Text = ok ? "Vault integrity verified." : "Integrity check failed.";
        }

        /// <summary>
        /// SHA-256 of the running executable file at Environment.ProcessPath, as uppercase hex; a
        /// missing path or any read failure returns null.
        /// </summary>
        private string? ComputeAppHash()
        {
            try
            {
                var path = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                using var fs = File.OpenRead(path);
                using var sha = System.Security.Cryptography.SHA256.Create();
                return Convert.ToHexString(sha.ComputeHash(fs));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the vault path, iteration count, auto-lock time, attempt limit and app hash vary;
        /// the encryption, key and network lines are fixed text. The hash line is left out when no
        /// hash can be computed.
        /// </summary>
        private string BuildSecurityReport()
        {
            var sb = new StringBuilder();
            var metadata = _vaultService.GetMetadata();
            var iterations = metadata.KdfIterations > 0 ? metadata.KdfIterations : 600000;
            var autoLock = _settings.AutoLockSeconds <= 0 ? DefaultAutoLockSeconds : _settings.AutoLockSeconds;
            sb.AppendLine("ZalmeVex Security Report");
            sb.AppendLine($"Generated (UTC): {DateTime.UtcNow:O}");
            sb.AppendLine($"Vault path: {_vaultService.VaultPath}");
            sb.AppendLine($"Vault encryption: AES-256-GCM");
            sb.AppendLine($"Master key: 32 bytes, DPAPI-bound (CurrentUser)");
            sb.AppendLine($"Passphrase KDF: PBKDF2-HMAC-SHA256 ({iterations:N0} iterations)");
            sb.AppendLine($"Auto-lock: {FormatDuration(autoLock)}");
            sb.AppendLine($"Failed-attempt wipe: {MaxFailedAttempts} attempts");
            sb.AppendLine($"Network: Offline-only, no telemetry");
            var hash = ComputeAppHash();
            if (!string.IsNullOrWhiteSpace(hash))
            {
                sb.AppendLine($"App SHA-256: {hash}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// A temporary message restarts the status timer, so it is replaced by the default sub-line
        /// two seconds after the latest call.
        /// </summary>
        private void SetSubLine(string message, bool temporary)
        {
            SubLineText.Text = message ?? string.Empty;
            if (temporary)
            {
                _statusTimer.Stop();
                _statusTimer.Start();
            }
        }

        /// <summary>
        /// Enter in either passphrase box submits; the confirm panel's visibility tells setup from
        /// unlock, and the key is marked handled.
        /// </summary>
        private void OnUnlockKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            if (ConfirmPassphrasePanel.Visibility == Visibility.Visible)
            {
                CreateVault();
            }
            else
            {
                UnlockVault();
            }
        }

        /// <summary>
        /// A ListBox under the wheel scrolls its own inner ScrollViewer when that has room to
        /// scroll; otherwise the nearest ScrollViewer at or above the sender scrolls. Delta is
        /// negated because a wheel turned away from the user gives a positive delta, which should
        /// move the content up.
        /// </summary>
        private void OnChildPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            if (sender is DependencyObject source)
            {
                if (source is ListBox listBox)
                {
                    var innerViewer = FindVisualChild<ScrollViewer>(listBox);
                    if (innerViewer != null && innerViewer.ScrollableHeight > 0)
                    {
                        SmoothScrollBehavior.ScrollBy(innerViewer, -e.Delta);
                        e.Handled = true;
                        return;
                    }
                }

                var viewer = FindParentScrollViewer(source);
                if (viewer != null)
                {
                    SmoothScrollBehavior.ScrollBy(viewer, -e.Delta);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree starting at the source itself, returning the first ScrollViewer
        /// or null.
        /// </summary>
        private static ScrollViewer? FindParentScrollViewer(DependencyObject? source)
        {
            var current = source;
            while (current != null)
            {
                if (current is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T in child order, or null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                {
                    return typed;
                }

                var nested = FindVisualChild<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private void OnHyperlinkNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL with the default handler; launch
                // failures are ignored and the navigation is always marked handled.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore shell launch failures.
            }

            e.Handled = true;
        }

        /// <summary>
        /// Copies a freshly computed code rather than the displayed CurrentCode text, and flashes
        /// the result on the sub-line.
        /// </summary>
        private void OnCopyCode(object sender, RoutedEventArgs e)
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            if (sender is FrameworkElement element && element.DataContext is AccountViewModel account)
            {
                try
                {
                    var code = TotpService.ComputeCode(account.Secret, account.Digits, account.Period, account.Algorithm);
                    System.Windows.Clipboard.SetText(code);
                    SetSubLine("Copied", true);
                }
                catch
                {
                    SetSubLine("Copy failed", true);
                }
            }
        }

        /// <summary>
        /// Copies the account's stored secret; the status goes to the settings message, not the
        /// sub-line.
        /// </summary>
        private void OnCopySecret(object sender, RoutedEventArgs e)
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            if (sender is FrameworkElement element && element.DataContext is AccountViewModel account)
            {
                try
                {
                    System.Windows.Clipboard.SetText(account.Secret);
                    SetSettingsMessage("Secret copied to clipboard.", false);
                }
                catch
                {
                    SetSettingsMessage("Copy failed.", true);
                }
            }
        }

        /// <summary>
        /// After a Yes confirmation the view model is removed and the shortened list saved.
        /// </summary>
        private void OnDeleteAccount(object sender, RoutedEventArgs e)
        {
            if (!_vaultService.IsUnlocked)
            {
                return;
            }

            if (sender is FrameworkElement element && element.DataContext is AccountViewModel account)
            {
                var result = System.Windows.MessageBox.Show("Delete this account?", "Delete account", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                _accounts.Remove(account);
                PersistAccounts();
                SetSubLine("Deleted", true);
            }
        }

        /// <summary>
        /// Records the press point in window coordinates and the account under the pointer, if any;
        /// a drag starts only in OnAccountMouseMove.
        /// </summary>
        private void OnAccountMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            _draggedAccount = GetAccountFromEvent(e.OriginalSource);
        }

        private void OnAccountMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedAccount == null)
            {
                return;
            }

            var mousePos = e.GetPosition(null);
            // Movement smaller than the system drag distance on both axes is not yet a drag.
            if (Math.Abs(mousePos.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(mousePos.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // The adorner and faded source item are set up once per drag, since a new drag always
            // starts with a null adorner after CleanupDrag.
            if (_dragAdorner == null)
            {
                _dragSourceItem = (ListBoxItem?)AccountsList.ItemContainerGenerator.ContainerFromItem(_draggedAccount);

                if (_dragSourceItem != null)
                {
                    _dragSourceItem.Opacity = 0.25;
                    _dragAdornerLayer = AdornerLayer.GetAdornerLayer(AccountsList);
                    if (_dragAdornerLayer != null)
                    {
                        _dragAdorner = new DragAdorner(AccountsList, _dragSourceItem, 0.5);
                        _dragAdornerLayer.Add(_dragAdorner);

                        var localPos = e.GetPosition(AccountsList);
                        _dragAdorner.SetPosition(localPos.X, localPos.Y);
                    }
                }
            }

            // DoDragDrop runs until the drag ends, so CleanupDrag here runs after the drop or
            // cancel.
            DragDrop.DoDragDrop(AccountsList, _draggedAccount, DragDropEffects.Move);
            CleanupDrag();
        }

        /// <summary>
        /// Reorders live while hovering: the dragged item is moved to the index of the account
        /// under the pointer. The _lastDragIndex check skips a move to the index it was last moved
        /// to, so repeated DragOver events over the same spot don't keep moving it. The adorner
        /// follows the pointer.
        /// </summary>
        private void OnAccountDragOver(object sender, DragEventArgs e)
        {
            if (_draggedAccount != null)
            {
                var target = GetAccountFromEvent(e.OriginalSource);
                UpdateDropTarget(target);

                if (target != null && !ReferenceEquals(target, _draggedAccount))
                {
                    var oldIndex = _accounts.IndexOf(_draggedAccount);
                    var newIndex = _accounts.IndexOf(target);
                    if (oldIndex >= 0 && newIndex >= 0 && oldIndex != newIndex && newIndex != _lastDragIndex)
                    {
                        _accounts.Move(oldIndex, newIndex);
                        _lastDragIndex = newIndex;
                    }
                }
            }
            else
            {
                UpdateDropTarget(null);
            }

            if (_dragAdorner != null)
            {
                var localPos = e.GetPosition(AccountsList);
                _dragAdorner.SetPosition(localPos.X, localPos.Y);
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Saves the reordered list only if the dragged account is still in it, then ends the drag.
        /// </summary>
        private void OnAccountDrop(object sender, DragEventArgs e)
        {
            if (_draggedAccount == null)
            {
                return;
            }

            if (_accounts.Contains(_draggedAccount))
            {
                PersistAccounts();
            }

            _draggedAccount = null;
            CleanupDrag();
        }

        /// <summary>
        /// Maps any element inside a list item to that item's account; elements outside
        /// AccountsList items give null.
        /// </summary>
        private AccountViewModel? GetAccountFromEvent(object source)
        {
            if (source is not DependencyObject dependencyObject)
            {
                return null;
            }

            var container = ItemsControl.ContainerFromElement(AccountsList, dependencyObject) as ListBoxItem;
            return container?.DataContext as AccountViewModel;
        }

        /// <summary>
        /// Keeps IsDropTarget set on at most one account, and never on the account being dragged.
        /// </summary>
        private void UpdateDropTarget(AccountViewModel? target)
        {
            if (ReferenceEquals(_dropTarget, target))
            {
                return;
            }

            if (_dropTarget != null)
            {
                _dropTarget.IsDropTarget = false;
            }

            _dropTarget = target;
            if (_dropTarget != null && !ReferenceEquals(_dropTarget, _draggedAccount))
            {
                _dropTarget.IsDropTarget = true;
            }
        }

        /// <summary>
        /// Removes the adorner, restores the source item's opacity and resets the move index and
        /// drop highlight.
        /// </summary>
        private void CleanupDrag()
        {
            if (_dragAdornerLayer != null && _dragAdorner != null)
            {
                _dragAdornerLayer.Remove(_dragAdorner);
            }

            _dragAdorner = null;
            _dragAdornerLayer = null;
            _lastDragIndex = -1;
            UpdateDropTarget(null);

            if (_dragSourceItem != null)
            {
                _dragSourceItem.Opacity = 1.0;
                _dragSourceItem = null;
            }
        }
    }
}
