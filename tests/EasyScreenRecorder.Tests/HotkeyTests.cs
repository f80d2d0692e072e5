using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    [Collection("Global")]
    public class HotkeyTests : IDisposable
    {
        private const int VkP = 0x50, VkSnapshot = 0x2C, VkF9 = 0x78, VkF10 = 0x79;

        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Each test gets its own settings folder, because the saved hotkeys land in the default
        /// store there.
        /// </summary>
        public HotkeyTests()
        {
            ServiceProvider.SettingsDir = _dir;
        }

        public void Dispose()
        {
            // The default store is closed before the folder is deleted, so the file isn't held
            // open.
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private class Listener : IHotkeyListener
        {
            public event Action<int> HotkeyReceived;

            public void Press(int Id) => HotkeyReceived?.Invoke(Id);
        }

        /// <summary>Stands for Windows: keys in Taken belong to another program.</summary>
        private class Manager : HotKeyManager
        {
            public readonly HashSet<(Modifiers, int)> Taken = new HashSet<(Modifiers, int)>();
            public readonly HashSet<int> Registered = new HashSet<int>();

            public Manager(Settings Settings, IHotkeyListener Listener) : base(Settings, Listener) { }

            /// <summary>
            /// Fails when another program has the keys, or when the id is still registered and
            /// hasn't been unregistered first.
            /// </summary>
            protected override bool RegisterHotKey(int Id, Modifiers Modifiers, int Key) => !Taken.Contains((Modifiers, Key)) && Registered.Add(Id);

            protected override void UnregisterHotKey(int Id) => Registered.Remove(Id);
        }

        private static HotkeyEntry Entry(HotKeyManager Manager, ServiceName Service) => Manager.Hotkeys.Single(M => M.Service.ServiceName == Service);

        [Fact]
        public void RegisteredHotkeyRunsItsServiceAndEditsAreKeptInTheSettings()
        {
            var settings = new Settings();
            var listener = new Listener();
            var manager = new Manager(settings, listener);
            var pressed = new List<ServiceName>();
            manager.Pressed += pressed.Add;

            manager.Register();
            // The seven default entries all get keys no other program holds, so each one
            // registers.
            Assert.Equal(7, manager.Hotkeys.Count);
            Assert.All(manager.Hotkeys, M => Assert.True(M.IsRegistered));
            Assert.Equal(7, manager.Registered.Count);
            var record = Entry(manager, ServiceName.RecordService);
            Assert.Equal("Ctrl + Shift + F9", record.ToString());
            // The capture toolbar is one service under two names.
            Assert.Equal(ServiceName.CaptureAreaWindow, Entry(manager, ServiceName.RecordingToggle).Service.ServiceName);

            // A press reaches Pressed as the service name of the entry with that id.
            listener.Press(Entry(manager, ServiceName.PauseRecordService).Id);
            Assert.Equal(new[] { ServiceName.PauseRecordService }, pressed);

            // An edit registers the list again and lands in the settings, which are saved and read back.
            record.Modifiers = Modifiers.Alt;
            record.KeyCode = VkP;
            // Switching an entry off unregisters it: 7 registered become 6.
            Entry(manager, ServiceName.ShowMainWindow).IsActive = false;
            Assert.True(record.IsRegistered);
            Assert.Equal(6, manager.Registered.Count);
            settings.Save();
            // The store is closed, so the new Settings below read what Save wrote to the file.
            LocalDatabase.DisposeDefault();

            var loaded = new Settings();
            loaded.Load();
            var again = new Manager(loaded, new Listener());
            again.Register();
            Assert.Equal("Alt + P", Entry(again, ServiceName.RecordService).ToString());
            Assert.False(Entry(again, ServiceName.ShowMainWindow).IsActive);
            // An entry left untouched keeps its default keys.
            Assert.Equal("Ctrl + Shift + F10", Entry(again, ServiceName.PauseRecordService).ToString());
        }

        [Fact]
        public void KeysTakenElsewhereOrTwiceAreReportedAndDoNothing()
        {
            var listener = new Listener();
            var manager = new Manager(new Settings(), listener);
            // Ctrl + Shift + F10 is the pause entry's default, so only that entry fails to
            // register.
            manager.Taken.Add((Modifiers.Control | Modifiers.Shift, VkF10));
            var pressed = new List<ServiceName>();
            manager.Pressed += pressed.Add;
            manager.Register();

            var pause = Entry(manager, ServiceName.PauseRecordService);
            Assert.False(pause.IsRegistered);
            Assert.Same(pause, Assert.Single(manager.Unregistered));

            // The second entry with the same keys loses them; switched off, it is no longer reported.
            var screenShot = Entry(manager, ServiceName.ScreenShotService);
            // This gives the screenshot entry the same keys as RecordService. The entry already
            // holding them keeps them.
            screenShot.KeyCode = VkF9;
            Assert.True(Entry(manager, ServiceName.RecordService).IsRegistered);
            Assert.Equal(new[] { pause, screenShot }, manager.Unregistered);
            listener.Press(screenShot.Id);
            // A press for an entry that holds no keys raises nothing.
            Assert.Empty(pressed);
            screenShot.IsActive = false;
            Assert.Equal(new[] { pause }, manager.Unregistered);

            // A plain Print Screen isn't reported while the PrintScreenHook has it (PrintScreenHook.Covers); with a
            // modifier it is.
            manager.Taken.Add((Modifiers.None, VkSnapshot));
            manager.Taken.Add((Modifiers.Control, VkSnapshot));
            pause.Modifiers = Modifiers.None;
            pause.KeyCode = VkSnapshot;
            Assert.Equal(new[] { pause }, manager.Unregistered);
            // Setting the private static handle to a value other than zero makes PrintScreenHook
            // count as installed without a real hook.
            var hook = typeof(PrintScreenHook).GetField("_hook", BindingFlags.NonPublic | BindingFlags.Static);
            hook.SetValue(null, (IntPtr)1);
            try
            {
                Assert.Empty(manager.Unregistered);
                pause.Modifiers = Modifiers.Control;
                Assert.Equal(new[] { pause }, manager.Unregistered);
            }
            finally
            {
                // Back to zero, so other tests see no hook installed.
                hook.SetValue(null, IntPtr.Zero);
            }
        }

        [Fact]
        public void KeyCombinationText()
        {
            Assert.Equal("Ctrl + Alt + Shift + Win + A", HotkeyEntry.Describe(Modifiers.Win | Modifiers.Shift | Modifiers.Alt | Modifiers.Control, 0x41));
            Assert.Equal("Alt + 1", HotkeyEntry.Describe(Modifiers.Alt, 0x31));
            // Keys with no modifier are described by their name alone.
            Assert.Equal("F24", HotkeyEntry.Describe(Modifiers.None, 0x87));
            Assert.Equal("Ctrl + PrtSc", HotkeyEntry.Describe(Modifiers.Control, VkSnapshot));
            // A key code of 0 leaves only the modifiers in the text.
            Assert.Equal("Shift", HotkeyEntry.Describe(Modifiers.Shift, 0));
        }
    }
}
