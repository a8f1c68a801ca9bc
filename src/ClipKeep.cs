using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hardcodet.Wpf.TaskbarNotification;

namespace ClipKeep
{
    // =====================================================================
    // Models
    // =====================================================================
    namespace Models
    {
        public class ClipboardItem
        {
            public string Id { get; set; }
            public string Text { get; set; }
            public string SourceApp { get; set; }
            public DateTime CopiedAt { get; set; }
            public bool IsPinned { get; set; }

            public ClipboardItem()
            {
                Id = Guid.NewGuid().ToString();
                Text = string.Empty;
                SourceApp = string.Empty;
                CopiedAt = DateTime.Now;
            }
        }

        public class AppSettings
        {
            public int HistoryLimit { get; set; }
            public string HotkeyModifiers { get; set; }
            public string HotkeyKey { get; set; }
            public bool DarkMode { get; set; }

            public AppSettings()
            {
                HistoryLimit = 200;
                HotkeyModifiers = "Ctrl+Shift";
                HotkeyKey = "V";
                DarkMode = true;
            }
        }
    }

    // =====================================================================
    // Services
    // =====================================================================
    namespace Services
    {
        public interface IStorageService
        {
            List<Models.ClipboardItem> LoadHistory();
            void SaveHistory(List<Models.ClipboardItem> items);
            List<Models.ClipboardItem> LoadPinned();
            void SavePinned(List<Models.ClipboardItem> items);
            Models.AppSettings LoadSettings();
            void SaveSettings(Models.AppSettings settings);
        }

        public class StorageService : IStorageService
        {
            private static readonly string AppDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipKeep");
            private static readonly string HistoryFile = Path.Combine(AppDataFolder, "history.json");
            private static readonly string PinnedFile = Path.Combine(AppDataFolder, "pinned.json");
            private static readonly string SettingsFile = Path.Combine(AppDataFolder, "settings.json");

            public StorageService()
            {
                Directory.CreateDirectory(AppDataFolder);
            }

            public List<Models.ClipboardItem> LoadHistory()
            {
                return LoadList(HistoryFile);
            }

            public void SaveHistory(List<Models.ClipboardItem> items)
            {
                SaveList(HistoryFile, items);
            }

            public List<Models.ClipboardItem> LoadPinned()
            {
                return LoadList(PinnedFile);
            }

            public void SavePinned(List<Models.ClipboardItem> items)
            {
                SaveList(PinnedFile, items);
            }

            public Models.AppSettings LoadSettings()
            {
                if (!File.Exists(SettingsFile))
                    return new Models.AppSettings();

                try
                {
                    return Deserialize<Models.AppSettings>(File.ReadAllBytes(SettingsFile)) ?? new Models.AppSettings();
                }
                catch
                {
                    return new Models.AppSettings();
                }
            }

            public void SaveSettings(Models.AppSettings settings)
            {
                File.WriteAllBytes(SettingsFile, Serialize(settings));
            }

            private List<Models.ClipboardItem> LoadList(string path)
            {
                if (!File.Exists(path))
                    return new List<Models.ClipboardItem>();

                try
                {
                    return Deserialize<List<Models.ClipboardItem>>(File.ReadAllBytes(path)) ?? new List<Models.ClipboardItem>();
                }
                catch
                {
                    return new List<Models.ClipboardItem>();
                }
            }

            private void SaveList(string path, List<Models.ClipboardItem> items)
            {
                File.WriteAllBytes(path, Serialize(items));
            }

            static readonly DataContractJsonSerializerSettings JsonSettings = new DataContractJsonSerializerSettings
            {
                DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss.fffffffK"),
                UseSimpleDictionaryFormat = true,
                EmitTypeInformation = EmitTypeInformation.Never
            };

            private static byte[] Serialize<T>(T obj)
            {
                var serializer = new DataContractJsonSerializer(typeof(T), JsonSettings);
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, obj);
                    return ms.ToArray();
                }
            }

            private static T Deserialize<T>(byte[] bytes)
            {
                if (bytes == null || bytes.Length == 0) return default(T);
                var serializer = new DataContractJsonSerializer(typeof(T), JsonSettings);
                using (var ms = new MemoryStream(bytes))
                {
                    return (T)serializer.ReadObject(ms);
                }
            }
        }

        public class ClipboardMonitorService : IDisposable
        {
            private HwndSource _hwndSource;
            private const int WM_CLIPBOARDUPDATE = 0x031D;

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool AddClipboardFormatListener(IntPtr hwnd);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

            [DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll", SetLastError = true)]
            private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

            public event Action<string, string> ClipboardTextChanged;

            private bool _isMonitoring = false;

            public void Start(Window window)
            {
                var helper = new WindowInteropHelper(window);
                if (helper.Handle == IntPtr.Zero)
                {
                    helper.EnsureHandle();
                }

                _hwndSource = HwndSource.FromHwnd(helper.Handle);
                if (_hwndSource != null)
                {
                    _hwndSource.AddHook(WndProc);
                }

                AddClipboardFormatListener(helper.Handle);
                _isMonitoring = true;
            }

            public void Stop()
            {
                if (_hwndSource != null && _isMonitoring)
                {
                    RemoveClipboardFormatListener(_hwndSource.Handle);
                    _hwndSource.RemoveHook(WndProc);
                    _isMonitoring = false;
                }
            }

            private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
            {
                if (msg == WM_CLIPBOARDUPDATE)
                {
                    OnClipboardUpdate();
                    handled = true;
                }
                return IntPtr.Zero;
            }

            private void OnClipboardUpdate()
            {
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        string text = Clipboard.GetText();
                        if (!string.IsNullOrEmpty(text))
                        {
                            string sourceApp = GetForegroundAppName();
                            ClipboardTextChanged?.Invoke(text, sourceApp);
                        }
                    }
                }
                catch
                {
                    // Clipboard access can fail if another app is accessing it
                }
            }

            public static string GetForegroundAppName()
            {
                try
                {
                    uint processId;
                    IntPtr hwnd = GetForegroundWindow();
                    GetWindowThreadProcessId(hwnd, out processId);
                    using (Process proc = Process.GetProcessById((int)processId))
                    {
                        if (proc.MainModule != null && proc.MainModule.FileVersionInfo.FileDescription != null)
                        {
                            return proc.MainModule.FileVersionInfo.FileDescription;
                        }
                        return proc.ProcessName;
                    }
                }
                catch
                {
                    return "Unknown";
                }
            }

            public void Dispose()
            {
                Stop();
            }
        }

        public class HotkeyService : IDisposable
        {
            private const int HOTKEY_ID = 9000;
            public const uint MOD_ALT = 0x0001;
            public const uint MOD_CONTROL = 0x0002;
            public const uint MOD_SHIFT = 0x0004;
            public const uint MOD_WIN = 0x0008;
            public const uint MOD_NOREPEAT = 0x4000;
            private const int WM_HOTKEY = 0x0312;

            private IntPtr _windowHandle;
            private HwndSource _hwndSource;
            private bool _isRegistered = false;

            [DllImport("user32.dll")]
            private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

            [DllImport("user32.dll")]
            private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

            public event Action HotkeyPressed;

            public bool Register(Window window, uint modifiers, uint key)
            {
                var helper = new WindowInteropHelper(window);
                if (helper.Handle == IntPtr.Zero)
                {
                    helper.EnsureHandle();
                }
                _windowHandle = helper.Handle;

                _hwndSource = HwndSource.FromHwnd(_windowHandle);
                if (_hwndSource != null)
                {
                    _hwndSource.AddHook(WndProc);
                }

                _isRegistered = RegisterHotKey(_windowHandle, HOTKEY_ID, modifiers | MOD_NOREPEAT, key);
                return _isRegistered;
            }

            public void Unregister()
            {
                if (_isRegistered)
                {
                    UnregisterHotKey(_windowHandle, HOTKEY_ID);
                    if (_hwndSource != null)
                    {
                        _hwndSource.RemoveHook(WndProc);
                    }
                    _isRegistered = false;
                }
            }

            private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
            {
                if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
                {
                    HotkeyPressed?.Invoke();
                    handled = true;
                }
                return IntPtr.Zero;
            }

            public static uint ParseModifiers(string modifierString)
            {
                uint modifiers = 0;
                var parts = modifierString.Split('+');
                foreach (var part in parts)
                {
                    switch (part.Trim().ToLower())
                    {
                        case "ctrl":
                            modifiers |= MOD_CONTROL;
                            break;
                        case "alt":
                            modifiers |= MOD_ALT;
                            break;
                        case "shift":
                            modifiers |= MOD_SHIFT;
                            break;
                        case "win":
                            modifiers |= MOD_WIN;
                            break;
                    }
                }
                return modifiers;
            }

            public static uint ParseKey(string keyString)
            {
                string key = keyString.Trim().ToUpper();
                if (key.Length == 1 && char.IsLetterOrDigit(key[0]))
                {
                    return key[0];
                }

                switch (key)
                {
                    case "F1": return 0x70;
                    case "F2": return 0x71;
                    case "F3": return 0x72;
                    case "F4": return 0x73;
                    case "F5": return 0x74;
                    case "F6": return 0x75;
                    case "F7": return 0x76;
                    case "F8": return 0x77;
                    case "F9": return 0x78;
                    case "F10": return 0x79;
                    case "F11": return 0x7A;
                    case "F12": return 0x7B;
                    case "SPACE": return 0x20;
                    case "ENTER": return 0x0D;
                    case "TAB": return 0x09;
                    default: return 0;
                }
            }

            public void Dispose()
            {
                Unregister();
            }
        }

        public static class PasteService
        {
            [DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            private static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

            private static IntPtr _previousWindow = IntPtr.Zero;

            public static void SavePreviousWindow()
            {
                _previousWindow = GetForegroundWindow();
            }

            public static void PasteText(string text)
            {
                Clipboard.SetText(text);
                if (_previousWindow != IntPtr.Zero)
                {
                    SetForegroundWindow(_previousWindow);
                }
                System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        const byte VK_CONTROL = 0x11;
                        const byte VK_V = 0x56;
                        const uint KEYEVENTF_KEYUP = 0x0002;
                        keybd_event(VK_CONTROL, 0, 0, UIntPtr.Zero);
                        keybd_event(VK_V, 0, 0, UIntPtr.Zero);
                        keybd_event(VK_V, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                    });
                });
            }
        }
    }

    // =====================================================================
    // ViewModels
    // =====================================================================
    namespace ViewModels
    {
        public class MainViewModel : ObservableObject
        {
            private readonly Services.IStorageService _storage;
            private readonly List<Models.ClipboardItem> _allHistoryItems;
            private bool _isPinnedSelected;
            private bool _isSettingsSelected;
            private List<Models.ClipboardItem> _pinnedItemsList;

            private string _searchText = string.Empty;
            public string SearchText
            {
                get => _searchText;
                set
                {
                    if (SetProperty(ref _searchText, value))
                    {
                        RefreshDisplayedItems();
                    }
                }
            }

            private bool _isHistorySelected = true;
            public bool IsHistorySelected
            {
                get => _isHistorySelected;
                set
                {
                    if (SetProperty(ref _isHistorySelected, value) && value)
                    {
                        IsPinnedSelected = false;
                        IsSettingsSelected = false;
                        RefreshDisplayedItems();
                    }
                }
            }

            public bool IsPinnedSelected
            {
                get => _isPinnedSelected;
                set
                {
                    if (SetProperty(ref _isPinnedSelected, value) && value)
                    {
                        IsHistorySelected = false;
                        IsSettingsSelected = false;
                        RefreshDisplayedItems();
                    }
                }
            }

            public bool IsSettingsSelected
            {
                get => _isSettingsSelected;
                set
                {
                    if (SetProperty(ref _isSettingsSelected, value) && value)
                    {
                        IsHistorySelected = false;
                        IsPinnedSelected = false;
                    }
                }
            }

            public ObservableCollection<Models.ClipboardItem> DisplayedItems { get; private set; }
            public ObservableCollection<Models.ClipboardItem> PinnedItems { get; private set; }

            public ICommand SelectItemCommand { get; private set; }
            public ICommand PinItemCommand { get; private set; }
            public ICommand UnpinItemCommand { get; private set; }
            public ICommand DeleteItemCommand { get; private set; }
            public ICommand ShowHistoryCommand { get; private set; }
            public ICommand ShowPinnedCommand { get; private set; }
            public ICommand ShowSettingsCommand { get; private set; }

            public event Action ItemSelected;

            private int _historyLimit = 200;

            public MainViewModel(Services.IStorageService storage)
            {
                _storage = storage;
                _allHistoryItems = _storage.LoadHistory();
                _pinnedItemsList = _storage.LoadPinned();
                DisplayedItems = new ObservableCollection<Models.ClipboardItem>();
                PinnedItems = new ObservableCollection<Models.ClipboardItem>();

                var settings = _storage.LoadSettings();
                _historyLimit = settings.HistoryLimit;

                foreach (var item in _pinnedItemsList)
                {
                    PinnedItems.Add(item);
                }

                SelectItemCommand = new RelayCommand<Models.ClipboardItem>(SelectItem);
                PinItemCommand = new RelayCommand<Models.ClipboardItem>(PinItem);
                UnpinItemCommand = new RelayCommand<Models.ClipboardItem>(UnpinItem);
                DeleteItemCommand = new RelayCommand<Models.ClipboardItem>(DeleteItem);
                ShowHistoryCommand = new RelayCommand(ShowHistory);
                ShowPinnedCommand = new RelayCommand(ShowPinned);
                ShowSettingsCommand = new RelayCommand(ShowSettings);

                RefreshDisplayedItems();
            }

            public void AddClipboardItem(string text, string sourceApp)
            {
                var item = new Models.ClipboardItem
                {
                    Text = text,
                    SourceApp = sourceApp,
                    CopiedAt = DateTime.Now
                };

                _allHistoryItems.Insert(0, item);

                while (_allHistoryItems.Count > _historyLimit)
                {
                    _allHistoryItems.RemoveAt(_allHistoryItems.Count - 1);
                }

                _storage.SaveHistory(_allHistoryItems);
                RefreshDisplayedItems();
            }

            private void SelectItem(Models.ClipboardItem item)
            {
                Services.PasteService.PasteText(item.Text);
                ItemSelected?.Invoke();
            }

            private void PinItem(Models.ClipboardItem item)
            {
                if (item.IsPinned) return;
                item.IsPinned = true;
                _allHistoryItems.Remove(item);
                _pinnedItemsList.Insert(0, item);
                PinnedItems.Insert(0, item);
                _storage.SaveHistory(_allHistoryItems);
                _storage.SavePinned(_pinnedItemsList);
                RefreshDisplayedItems();
            }

            private void UnpinItem(Models.ClipboardItem item)
            {
                if (!item.IsPinned) return;
                item.IsPinned = false;
                _pinnedItemsList.Remove(item);
                PinnedItems.Remove(item);
                _allHistoryItems.Insert(0, item);
                _storage.SaveHistory(_allHistoryItems);
                _storage.SavePinned(_pinnedItemsList);
                RefreshDisplayedItems();
            }

            private void DeleteItem(Models.ClipboardItem item)
            {
                if (item.IsPinned)
                {
                    _pinnedItemsList.Remove(item);
                    PinnedItems.Remove(item);
                    _storage.SavePinned(_pinnedItemsList);
                }
                else
                {
                    _allHistoryItems.Remove(item);
                    _storage.SaveHistory(_allHistoryItems);
                }
                RefreshDisplayedItems();
            }

            private void ShowHistory()
            {
                IsHistorySelected = true;
            }

            private void ShowPinned()
            {
                IsPinnedSelected = true;
            }

            private void ShowSettings()
            {
                IsSettingsSelected = true;
            }

            public void RefreshDisplayedItems()
            {
                DisplayedItems.Clear();
                var source = IsPinnedSelected ? _pinnedItemsList : _allHistoryItems;

                var filtered = string.IsNullOrWhiteSpace(SearchText)
                    ? source
                    : source.Where(i => i.Text.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                foreach (var item in filtered)
                {
                    DisplayedItems.Add(item);
                }
            }

            public void ResetSearch()
            {
                SearchText = string.Empty;
                IsHistorySelected = true;
            }
        }
    }
}

namespace Hardcodet.Wpf.TaskbarNotification {
    internal static class RoutedEventHelper {
        internal static void RaiseEvent(DependencyObject target, RoutedEventArgs args) {
            UIElement uiElement = target as UIElement;
            if (uiElement != null) {
                uiElement.RaiseEvent(args);
                return;
            }
            ContentElement contentElement = target as ContentElement;
            if (contentElement != null) {
                contentElement.RaiseEvent(args);
            }
        }
        internal static void AddHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler) {
            UIElement uiElement = element as UIElement;
            if (uiElement != null) {
                uiElement.AddHandler(routedEvent, handler);
                return;
            }
            ContentElement contentElement = element as ContentElement;
            if (contentElement != null) {
                contentElement.AddHandler(routedEvent, handler);
            }
        }
        internal static void RemoveHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler) {
            UIElement uiElement = element as UIElement;
            if (uiElement != null) {
                uiElement.RemoveHandler(routedEvent, handler);
                return;
            }
            ContentElement contentElement = element as ContentElement;
            if (contentElement != null) {
                contentElement.RemoveHandler(routedEvent, handler);
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    internal const string AssemblyVersion = "1.1.0.0";
    internal const string AssemblyFileVersion = "1.1.0.17";
    internal const string AssemblyInformationalVersion = "1.1.0+b198c4597a";
    internal const string AssemblyName = "Hardcodet.NotifyIcon.Wpf";
    internal const string AssemblyTitle = "NotifyIcon for WPF";
    internal const string AssemblyConfiguration = "Release";
    internal const string GitCommitId = "b198c4597acaf657e05ad7225bbdb00908f7b00d";
    internal static readonly DateTime GitCommitDate = new DateTime(637524422390000000L, DateTimeKind.Utc);
    internal const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010031efb344348d9e7790ef741d8219ae4e0edb54eff4d00796cdd9fd8a587d35624587032eae6f25a63b0130d03a1fe2594df8451e7f5acb357555dc7b4b4276a8fdff2261bf0294ca7f1e64cdd00651ec8473bc4dbb06f9fa50fd28264af52a8558f2bb39d1479789d2f393ddd9a192881e48efb613f31613b99d8016ba788cbc";
    internal const string PublicKeyToken = "682384a853a08aad";
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
    internal const string RootNamespace = "Hardcodet.Wpf.TaskbarNotification";
}
