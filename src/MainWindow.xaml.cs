/*
 * Hosts the clipboard panel: once given a view model and a storage service, it shows itself
 * centred with a fresh search and hides instead of closing. When the view model reports the
 * settings view as selected, the window fills the settings fields from storage. The save button
 * validates those fields, writes them back, recolours the window and raises ThemeChanged and
 * HotkeyChanged. SetStorageService must run before the settings view is opened, because those
 * handlers use the service without a null check.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using ClipKeep.Models;
using ClipKeep.Services;
using ClipKeep.ViewModels;

namespace ClipKeep
{
    public partial class MainWindow : Window
    {
        private MainViewModel _viewModel;
        private IStorageService _storageService;

        public event Action<bool> ThemeChanged;
        public event Action HotkeyChanged;

        public MainWindow()
        {
            InitializeComponent();
        }

        public void SetViewModel(MainViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            // Hiding on selection hands the focus back, so the paste lands in the window the
            // user came from.
            viewModel.ItemSelected += HidePanel;
            // Listening for property changes lets the window refill the settings fields each time
            // the settings view becomes selected.
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        public void SetStorageService(IStorageService storageService)
        {
            _storageService = storageService;
        }

        public void ApplyTheme(bool isDark)
        {
            // Only the ThemeText brush in the window's resources is replaced: light grey for dark
            // mode, near-black for light mode.
            Resources["ThemeText"] = new SolidColorBrush(isDark
                ? Color.FromRgb(230, 230, 240)
                : Color.FromRgb(30, 30, 30));
        }

        public void ShowPanel()
        {
            _viewModel?.ResetSearch();
            // Centres the window within the work area, which leaves out the taskbar; for a
            // 1920-wide area and a 600-wide window, Left is 0 + (1920 - 600) / 2 = 660.
            var area = SystemParameters.WorkArea;
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
            Show();
            Activate();
            SearchBox.Focus();
        }

        public void HidePanel()
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing only hides the panel; the tray's Quit ends the program.
            e.Cancel = true;
            HidePanel();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The fields are reloaded on every entry to the settings view, so unsaved edits are
            // dropped and the last message is cleared.
            if (e.PropertyName == nameof(MainViewModel.IsSettingsSelected) && _viewModel.IsSettingsSelected)
            {
                var settings = _storageService.LoadSettings();
                HistoryLimitBox.Text = settings.HistoryLimit.ToString();
                HotkeyModifiersBox.Text = settings.HotkeyModifiers;
                HotkeyKeyBox.Text = settings.HotkeyKey;
                DarkModeBox.IsChecked = settings.DarkMode;
                SettingsMessage.Text = string.Empty;
            }
        }

        private void OnSaveSettingsClick(object sender, RoutedEventArgs e)
        {
            int historyLimit;
            // Input such as "0", "-3" or "abc" stops the save here and leaves the stored settings
            // untouched.
            if (!int.TryParse(HistoryLimitBox.Text.Trim(), out historyLimit) || historyLimit <= 0)
            {
                SettingsMessage.Text = "The history limit must be a whole number above 0.";
                return;
            }
            // A parse result of 0 counts as invalid; each check returns early, so only the first
            // problem is reported.
            if (HotkeyService.ParseModifiers(HotkeyModifiersBox.Text) == 0)
            {
                SettingsMessage.Text = "The modifiers need at least one of Ctrl, Alt, Shift or Win.";
                return;
            }
            if (HotkeyService.ParseKey(HotkeyKeyBox.Text) == 0)
            {
                SettingsMessage.Text = "The hotkey key must be a letter, a digit, F1-F12, Space, Enter or Tab.";
                return;
            }

            var settings = new AppSettings
            {
                HistoryLimit = historyLimit,
                HotkeyModifiers = HotkeyModifiersBox.Text.Trim(),
                HotkeyKey = HotkeyKeyBox.Text.Trim(),
                DarkMode = DarkModeBox.IsChecked == true
            };
            _storageService.SaveSettings(settings);
            SettingsMessage.Text = "Saved.";
            // The theme is applied here and then passed on to ThemeChanged listeners;
            // HotkeyChanged carries no data.
            ApplyTheme(settings.DarkMode);
            ThemeChanged?.Invoke(settings.DarkMode);
            HotkeyChanged?.Invoke();
        }
    }
}
