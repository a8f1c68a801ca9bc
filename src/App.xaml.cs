/*
 * Runs a tray-resident clipboard history app. OnStartup builds storage, the view model and a
 * hidden main window, then attaches the tray icon, clipboard monitor, global hotkey and a per-user
 * Run entry, in that order. The clipboard monitor and hotkey are given the main window, so that
 * window is created first. Captured text flows from the monitor through OnClipboardTextChanged
 * into the view model. Capture is muted for 500 ms after each item selection, using the flag and
 * counter shared by OnItemSelected and OnClipboardTextChanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClipKeep.Models;
using ClipKeep.Services;
using ClipKeep.ViewModels;
using H.NotifyIcon;
using Microsoft.Win32;

namespace ClipKeep
{
    public partial class App : System.Windows.Application
    {
        private TaskbarIcon _trayIcon;
        private MainWindow _mainWindow;
        private MainViewModel _viewModel;
        private ClipboardMonitorService _clipboardMonitor;
        private HotkeyService _hotkeyService;
        private StorageService _storageService;
        /// <summary>
        /// While true, OnClipboardTextChanged drops incoming text instead of adding it to history.
        /// </summary>
        private bool _isIgnoringClipboard;
        /// <summary>
        /// Selection counter; each delayed clear only acts if no later selection has bumped it.
        /// </summary>
        private int _ignoreClipboardSelection;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _storageService = new StorageService();
            _viewModel = new MainViewModel(_storageService);

            // Only the theme is taken from these settings here; SetupHotkey reads the settings
            // again for the hotkey.
            var settings = _storageService.LoadSettings();
            ApplyTheme(settings.DarkMode);

            _mainWindow = new MainWindow();
            _mainWindow.SetViewModel(_viewModel);
            _mainWindow.SetStorageService(_storageService);
            _mainWindow.ApplyTheme(settings.DarkMode);
            _mainWindow.ThemeChanged += OnThemeChanged;
            _mainWindow.HotkeyChanged += OnHotkeyChanged;
            // Parking the window off-screen lets Show followed by Hide create the native window
            // without it visibly flashing before the monitor and hotkey attach to it.
            _mainWindow.Left = -10000;
            _mainWindow.Top = -10000;
            _mainWindow.Show();
            _mainWindow.Hide();

            _viewModel.ItemSelected += OnItemSelected;

            SetupTrayIcon();
            _clipboardMonitor = new ClipboardMonitorService();
            _clipboardMonitor.ClipboardTextChanged += OnClipboardTextChanged;
            _clipboardMonitor.Start(_mainWindow);
            SetupHotkey();
            EnsureRunAtStartup();
        }

        /// <summary>
        /// Both branches set the same six resource keys, so switching themes replaces every value.
        /// The selected-row brush is the same blue in both themes but more transparent in light
        /// mode (alpha 51 vs 34 out of 255).
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            var r = Resources;
            if (isDark)
            {
                r["ThemeDialogBg"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
                r["ThemeDialogInputBg"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 42, 62));
                r["ThemeDialogBorder"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 80));
                r["ThemeDialogButtonBg"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(53, 53, 80));
                r["ThemeDialogButtonHover"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 90));
                r["ThemeDialogSelectedBg"] = new SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 48, 128, 224));
            }
            else
            {
                r["ThemeDialogBg"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240));
                r["ThemeDialogInputBg"] = new SolidColorBrush(System.Windows.Media.Colors.White);
                r["ThemeDialogBorder"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204));
                r["ThemeDialogButtonBg"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221));
                r["ThemeDialogButtonHover"] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(208, 208, 208));
                r["ThemeDialogSelectedBg"] = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 48, 128, 224));
            }
        }

        private void OnThemeChanged(bool isDark)
        {
            ApplyTheme(isDark);
        }

        /// <summary>
        /// The old registration is removed first so the previous key combination stops firing.
        /// SetupHotkey then rereads the saved settings and registers a fresh service.
        /// </summary>
        private void OnHotkeyChanged()
        {
            // Re-register hotkey with new settings
            if (_hotkeyService != null)
            {
                _hotkeyService.Unregister();
            }
            SetupHotkey();
        }

        private void SetupTrayIcon()
        {
            _trayIcon = new TaskbarIcon
            {
                ToolTipText = "ClipKeep - Windows Clipboard History Manager",
                Icon = CreateDefaultIcon(),
                ContextMenu = CreateContextMenu()
            };

            _trayIcon.TrayLeftMouseDown += (s, ev) => TogglePanel();
            // Creates the tray icon immediately, since it is built in code rather than hosted by a
            // window.
            _trayIcon.ForceCreate(false);
        }

        /// <summary>
        /// Tries sources in order: the embedded pack resource, then clipkeep.ico beside the
        /// executable, then the executable's own associated icon, then the generic system
        /// application icon.
        /// </summary>
        private static System.Drawing.Icon CreateDefaultIcon()
        {
            // Try to load bundled icon first
            try
            {
                // A missing resource can throw, so any exception here just falls through to the
                // next source.
                var resStream = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/clipkeep.ico", UriKind.Absolute));
                if (resStream != null)
                {
                    return new System.Drawing.Icon(resStream.Stream);
                }
            }
            catch
            {
                // Bundled icon not found, fall back to other methods
            }

            // Try next to executable
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            if (exePath != null)
            {
                string iconPath = Path.Combine(Path.GetDirectoryName(exePath), "clipkeep.ico");
                if (File.Exists(iconPath))
                {
                    return new System.Drawing.Icon(iconPath);
                }
            }

            // The exe name is only a placeholder path when the process path is unavailable.
            return System.Drawing.Icon.ExtractAssociatedIcon(
                exePath ?? "ClipKeep.exe") ?? System.Drawing.SystemIcons.Application;
        }

        /// <summary>
        /// Builds three items separated by dividers: open/close the panel, open settings, quit.
        /// </summary>
        private ContextMenu CreateContextMenu()
        {
            var contextMenu = new ContextMenu();

            var openItem = new MenuItem { Header = "Open ClipKeep" };
            openItem.Click += (s, ev) => TogglePanel();
            contextMenu.Items.Add(openItem);

            contextMenu.Items.Add(new Separator());

            var settingsItem = new MenuItem { Header = "Settings" };
            settingsItem.Click += (s, ev) => OpenSettings();
            contextMenu.Items.Add(settingsItem);

            contextMenu.Items.Add(new Separator());

            var quitItem = new MenuItem { Header = "Quit ClipKeep" };
            quitItem.Click += (s, ev) => ExitApp();
            contextMenu.Items.Add(quitItem);

            return contextMenu;
        }

        /// <summary>
        /// Settings are loaded fresh on each call, so a re-registration after a hotkey change uses
        /// the newly saved combination.
        /// </summary>
        private void SetupHotkey()
        {
            var settings = _storageService.LoadSettings();
            _hotkeyService = new HotkeyService();
            var modifiers = HotkeyService.ParseModifiers(settings.HotkeyModifiers);
            var key = HotkeyService.ParseKey(settings.HotkeyKey);
            _hotkeyService.HotkeyPressed += OnHotkeyPressed;
            _hotkeyService.Register(_mainWindow, modifiers, key);
        }

        private void OnHotkeyPressed()
        {
            // The hotkey event is marshalled onto the UI thread before the window is touched.
            Dispatcher.Invoke(() =>
            {
                // Save the currently active window so we can paste there later
                PasteService.SavePreviousWindow();
                TogglePanel();
            });
        }

        /// <summary>
        /// The foreground window is saved before the panel appears, because showing the panel takes
        /// focus away from it.
        /// </summary>
        private void TogglePanel()
        {
            if (_mainWindow.IsVisible)
            {
                _mainWindow.HidePanel();
            }
            else
            {
                // Save the currently active window before showing ClipKeep
                PasteService.SavePreviousWindow();
                _mainWindow.ShowPanel();
            }
        }

        private void OnClipboardTextChanged(string text, string sourceApp)
        {
            // The flag is checked before dispatching, so suppressed text never reaches the view
            // model.
            if (_isIgnoringClipboard) return;

            Dispatcher.Invoke(() =>
            {
                _viewModel?.AddClipboardItem(text, sourceApp);
            });
        }

        /// <summary>
        /// Mutes clipboard capture for 500 ms after the view model raises ItemSelected.
        /// </summary>
        private void OnItemSelected()
        {
            _isIgnoringClipboard = true;
            // The flag is cleared on the UI thread, and only by the timer of the latest selection,
            // so a second selection within the window keeps its full 500 ms.
            int selection = ++_ignoreClipboardSelection;
            // Example: selections at 0 ms and 300 ms set the counter to 1 then 2. At 500 ms the
            // first timer sees 1≠2 and leaves the flag set. At 800 ms the second timer clears it.
            System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
            {
                if (selection == _ignoreClipboardSelection) _isIgnoringClipboard = false;
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// If the panel is hidden, it is shown the same way as TogglePanel would show it, then
        /// switched to the settings view.
        /// </summary>
        private void OpenSettings()
        {
            if (_viewModel == null || _mainWindow == null) return;
            if (!_mainWindow.IsVisible)
            {
                PasteService.SavePreviousWindow();
                _mainWindow.ShowPanel();
            }
            _viewModel.IsSettingsSelected = true;
        }
        /// <summary>
        /// Writes the per-user Run value on every start, overwriting any existing value. The path
        /// is quoted so an install folder containing spaces still resolves as one command. If the
        /// Run key cannot be opened, nothing is written.
        /// </summary>
        private static void EnsureRunAtStartup()
        {
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            if (exePath == null) return;

            string regPath = string.Join("\\", new[] { "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Run" });
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath, true))
            {
                key?.SetValue("ClipKeep", $"\"{exePath}\"");
            }
        }

        /// <summary>
        /// Shutdown leads into OnExit, which disposes the same three objects again. This also
        /// covers exits that do not come from the tray menu.
        /// </summary>
        private void ExitApp()
        {
            _clipboardMonitor?.Dispose();
            _hotkeyService?.Dispose();
            _trayIcon?.Dispose();
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _clipboardMonitor?.Dispose();
            _hotkeyService?.Dispose();
            _trayIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
