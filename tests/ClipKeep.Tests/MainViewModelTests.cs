/*
 * Exercises MainViewModel and StorageService against real files in a throwaway data folder. The
 * static constructor points LocalApplicationData at a fresh temp folder and checks that the
 * redirect took hold. The instance constructor runs before each test and deletes the ClipKeep
 * folder inside it, so every test starts with no history.json or settings.json. Each test then
 * drives view models through AddClipboardItem, the commands and SearchText, and builds a second
 * view model on the same folder to check what was saved.
 */
using System;
using System.IO;
using System.Linq;
using ClipKeep.Models;
using ClipKeep.Services;
using ClipKeep.ViewModels;
using Xunit;

namespace ClipKeep.Tests
{
    // All tests share one data folder, so they stay in this one class and run one at a time.
    public class MainViewModelTests
    {
        /// <summary>
        /// The GUID makes the folder unique per run, so leftovers from an earlier run cannot leak
        /// in.
        /// </summary>
        private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "clipkeep-tests-" + Guid.NewGuid());
        private static readonly string AppFolder;

        static MainViewModelTests()
        {
            // StorageService fixes its folder from LocalApplicationData when first used; under
            // Mono that follows XDG_DATA_HOME, so the real user's data is never touched.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // If the path does not lie under DataHome, the type initializer throws, and every test
            // in the class fails before StorageService can write anywhere.
            if (!localAppData.StartsWith(DataHome))
            {
                throw new InvalidOperationException("LocalApplicationData is not redirected: " + localAppData);
            }
            AppFolder = Path.Combine(localAppData, "ClipKeep");
        }

        public MainViewModelTests()
        {
            // xUnit builds a new instance for each test, so this wipes whatever the previous test
            // saved; only the ClipKeep folder is removed, and DataHome itself stays.
            if (Directory.Exists(AppFolder))
            {
                Directory.Delete(AppFolder, true);
            }
        }

        private static MainViewModel NewViewModel()
        {
            return new MainViewModel(new StorageService());
        }

        /// <summary>
        /// Reduces items to their texts so that whole lists, order included, can be compared in one
        /// Assert.Equal.
        /// </summary>
        private static string[] Texts(System.Collections.Generic.IEnumerable<ClipboardItem> items)
        {
            return items.Select(i => i.Text).ToArray();
        }

        [Fact]
        public void AddClipboardItem_KeepsNewestFirstWithinTheLimitAndSavesIt()
        {
            // With a limit of 2 saved first, the third add must push out "one", the oldest,
            // leaving newest first: three, two.
            new StorageService().SaveSettings(new AppSettings { HistoryLimit = 2 });
            var vm = NewViewModel();

            vm.AddClipboardItem("one", "Notepad");
            vm.AddClipboardItem("two", "Notepad");
            vm.AddClipboardItem("three", "Word");

            Assert.Equal(new[] { "three", "two" }, Texts(vm.DisplayedItems));
            Assert.True(File.Exists(Path.Combine(AppFolder, "history.json")));
            // A second view model on the same folder shows what was persisted, including each
            // item's source app.
            var reloaded = NewViewModel().DisplayedItems;
            Assert.Equal(new[] { "three", "two" }, Texts(reloaded));
            Assert.Equal("Word", reloaded[0].SourceApp);
        }

        [Fact]
        public void SearchText_FiltersIgnoringCaseInTheShownView()
        {
            var vm = NewViewModel();
            vm.AddClipboardItem("Hello World", "a");
            vm.AddClipboardItem("other", "a");
            vm.AddClipboardItem("say HELLO", "a");

            vm.SearchText = "hello";
            // Matching ignores case, and the filtered list keeps newest-first order.
            Assert.Equal(new[] { "say HELLO", "Hello World" }, Texts(vm.DisplayedItems));

            // Last() in the filtered view is "Hello World". Once it is pinned, searching the
            // pinned view for "say" finds nothing, because "say HELLO" is only in history.
            vm.PinItemCommand.Execute(vm.DisplayedItems.Last());
            vm.ShowPinnedCommand.Execute(null);
            vm.SearchText = "say";
            Assert.Empty(vm.DisplayedItems);

            // A whitespace-only search acts as no filter, so the pinned view shows its one item.
            vm.SearchText = "  ";
            Assert.Equal(new[] { "Hello World" }, Texts(vm.DisplayedItems));
        }

        [Fact]
        public void PinAndUnpin_MoveTheItemBetweenHistoryAndPinnedAndPersist()
        {
            var vm = NewViewModel();
            vm.AddClipboardItem("keep", "a");
            vm.AddClipboardItem("note", "a");

            vm.PinItemCommand.Execute(vm.DisplayedItems.Single(i => i.Text == "keep"));

            // Pinning moves the item: it leaves the history list rather than being copied.
            Assert.Equal(new[] { "note" }, Texts(vm.DisplayedItems));
            Assert.Equal(new[] { "keep" }, Texts(vm.PinnedItems));
            vm.ShowPinnedCommand.Execute(null);
            Assert.Equal(new[] { "keep" }, Texts(vm.DisplayedItems));

            var reloaded = NewViewModel();
            Assert.Equal(new[] { "note" }, Texts(reloaded.DisplayedItems));
            Assert.True(reloaded.PinnedItems.Single().IsPinned);

            reloaded.UnpinItemCommand.Execute(reloaded.PinnedItems.Single());

            Assert.Empty(reloaded.PinnedItems);
            // The unpinned item comes back ahead of "note", even though it was added first.
            Assert.Equal(new[] { "keep", "note" }, Texts(reloaded.DisplayedItems));
            var again = NewViewModel();
            Assert.Empty(again.PinnedItems);
            Assert.Equal(new[] { "keep", "note" }, Texts(again.DisplayedItems));
            Assert.False(again.DisplayedItems[0].IsPinned);
        }

        [Fact]
        public void DeleteItemCommand_RemovesHistoryAndPinnedEntries()
        {
            var vm = NewViewModel();
            vm.AddClipboardItem("pinned", "a");
            vm.AddClipboardItem("plain", "a");
            vm.PinItemCommand.Execute(vm.DisplayedItems.Single(i => i.Text == "pinned"));

            // Deleting works from either list: first the history entry, then the pinned one.
            vm.DeleteItemCommand.Execute(vm.DisplayedItems.Single());
            vm.DeleteItemCommand.Execute(vm.PinnedItems.Single());

            Assert.Empty(vm.DisplayedItems);
            Assert.Empty(vm.PinnedItems);
            var reloaded = NewViewModel();
            Assert.Empty(reloaded.DisplayedItems);
            Assert.Empty(reloaded.PinnedItems);
        }

        [Fact]
        public void ViewCommands_SelectOneViewAtATimeAndResetSearchReturnsToHistory()
        {
            var vm = NewViewModel();

            vm.ShowPinnedCommand.Execute(null);
            Assert.Equal(new[] { false, true, false }, new[] { vm.IsHistorySelected, vm.IsPinnedSelected, vm.IsSettingsSelected });
            vm.ShowSettingsCommand.Execute(null);
            Assert.Equal(new[] { false, false, true }, new[] { vm.IsHistorySelected, vm.IsPinnedSelected, vm.IsSettingsSelected });
            vm.ShowHistoryCommand.Execute(null);
            Assert.Equal(new[] { true, false, false }, new[] { vm.IsHistorySelected, vm.IsPinnedSelected, vm.IsSettingsSelected });

            vm.AddClipboardItem("text", "a");
            vm.ShowPinnedCommand.Execute(null);
            vm.SearchText = "zzz";
            // ResetSearch both clears the text and switches from pinned back to history, so the
            // full history shows again.
            vm.ResetSearch();

            Assert.True(vm.IsHistorySelected && !vm.IsPinnedSelected);
            Assert.Equal(string.Empty, vm.SearchText);
            Assert.Equal(new[] { "text" }, Texts(vm.DisplayedItems));
        }

        [Fact]
        public void Settings_RoundTripAndFallBackToDefaultsWhenDamaged()
        {
            var storage = new StorageService();
            // With no settings file yet, LoadSettings gives a history limit of 200.
            Assert.Equal(200, storage.LoadSettings().HistoryLimit);

            storage.SaveSettings(new AppSettings { HistoryLimit = 50, HotkeyModifiers = "Ctrl+Alt", HotkeyKey = "F5", DarkMode = false });
            var loaded = storage.LoadSettings();
            Assert.Equal(50, loaded.HistoryLimit);
            Assert.Equal("Ctrl+Alt", loaded.HotkeyModifiers);
            Assert.Equal("F5", loaded.HotkeyKey);
            Assert.False(loaded.DarkMode);

            // A file that is not valid JSON makes LoadSettings return the defaults: 200,
            // Ctrl+Shift, V and dark mode on.
            File.WriteAllText(Path.Combine(AppFolder, "settings.json"), "{ not json");
            var fallback = storage.LoadSettings();
            Assert.Equal(200, fallback.HistoryLimit);
            Assert.Equal("Ctrl+Shift", fallback.HotkeyModifiers);
            Assert.Equal("V", fallback.HotkeyKey);
            Assert.True(fallback.DarkMode);
        }
    }
}
