using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using KeyboardHook;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PPKeyManager keeps one mapping per process, so these tests run one after another, each with
    /// a settings folder of its own.
    /// </summary>
    public class KeyboardHookTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "KeySetting" + Guid.NewGuid().ToString("N"));
        private string SettingFile => Path.Combine(dir, "KeySetting.json");

        /// <summary>
        /// Mono has no PresentationCore, so the first compile of Save, which names MessageHandler
        /// and so HwndSource, fails once. Taking that failure here keeps it out of the tests.
        /// </summary>
        static KeyboardHookTests()
        {
            try { PPKeyManager.Save(); } catch (TypeLoadException) { }
        }

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static Key[] Sorted(params Key[] keys)
        {
            Array.Sort(keys);
            return keys;
        }

        private void Write(string content)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingFile, content);
        }

        [Fact]
        public void SettingsAreLoadedSavedAndLoadedBack()
        {
            Assert.True(PPKeyManager.InitSetting(dir));
            Assert.Equal(Sorted(Key.LeftCtrl, Key.Z), PPKeyManager.GetKeyByCommand(Command.Undo));
            Assert.Empty(PPKeyManager.GetKeyByCommand(Command.Settings));

            Assert.True(PPKeyManager.Update(Command.Settings, new[] { Key.F9, Key.LeftAlt }));
            PPKeyManager.Clear(Command.Undo);
            Assert.True(PPKeyManager.Save());
            PPKeyManager.LoadDefault();

            Assert.True(PPKeyManager.Load(dir));
            Assert.Equal(Sorted(Key.LeftAlt, Key.F9), PPKeyManager.GetKeyByCommand(Command.Settings));
            Assert.Empty(PPKeyManager.GetKeyByCommand(Command.Undo));
            Assert.Equal("2.0.0.0", JsonConvert.DeserializeObject<SaveObject>(File.ReadAllText(SettingFile)).Version.ToString());
        }

        [Fact]
        public void CommandsAreFoundByKeysAndCombinationsStayUnique()
        {
            PPKeyManager.InitSetting(dir);

            Assert.Equal(Command.Undo, PPKeyManager.GetCommandByKey(new[] { Key.Z, Key.RightCtrl }));
            Assert.Equal(Command.PenWidth3, PPKeyManager.GetCommandByKey(new[] { Key.NumPad3, Key.RightShift, Key.LeftCtrl }));
            Assert.Equal(Command.Undefined, PPKeyManager.GetCommandByKey(new[] { Key.LeftCtrl, Key.Q }));

            PPKeyManager.Update(Command.Webcam, new[] { Key.Z, Key.LeftCtrl });
            Assert.Equal(Command.Webcam, PPKeyManager.GetCommandByKey(new[] { Key.LeftCtrl, Key.Z }));
            Assert.Empty(PPKeyManager.GetKeyByCommand(Command.Undo));

            PPKeyManager.Clear(Command.Webcam);
            Assert.Equal(Command.Undefined, PPKeyManager.GetCommandByKey(new[] { Key.LeftCtrl, Key.Z }));
            Assert.False(PPKeyManager.Update(Command.Undefined, new[] { Key.LeftCtrl, Key.Z }));
        }

        [Fact]
        public void OldFormatFileGainsNewCommandsAndAVersion()
        {
            Write(JsonConvert.SerializeObject(new Dictionary<Command, Key[]> { { Command.Undo, Sorted(Key.LeftAlt, Key.U) } }));

            Assert.True(PPKeyManager.Load(dir));

            Assert.Equal(Sorted(Key.LeftAlt, Key.U), PPKeyManager.GetKeyByCommand(Command.Undo));
            Assert.Equal(Sorted(Key.LeftCtrl, Key.LeftShift, Key.Y), PPKeyManager.GetKeyByCommand(Command.CloudWhiteboard));
            var saved = JsonConvert.DeserializeObject<SaveObject>(File.ReadAllText(SettingFile));
            Assert.Equal(new Version(2, 0, 0, 0), saved.Version);
            Assert.Equal(3, saved.SettingTable.Count);
        }

        [Fact]
        public void VersionOneFileGainsMinMaximize()
        {
            Write(JsonConvert.SerializeObject(new SaveObject
            {
                Version = new Version(1, 0, 0, 0),
                SettingTable = new Dictionary<Command, Key[]> { { Command.Undo, Sorted(Key.LeftAlt, Key.U) } }
            }));

            Assert.True(PPKeyManager.Load(dir));

            Assert.Equal(Sorted(Key.LeftCtrl, Key.LeftShift, Key.M), PPKeyManager.GetKeyByCommand(Command.MinMaximize));
            var saved = JsonConvert.DeserializeObject<SaveObject>(File.ReadAllText(SettingFile));
            Assert.Equal(new Version(2, 0, 0, 0), saved.Version);
            Assert.Equal(Sorted(Key.LeftAlt, Key.U), saved.SettingTable[Command.Undo]);
            Assert.True(saved.SettingTable.ContainsKey(Command.MinMaximize));
        }

        [Fact]
        public void FileWithUnknownCommandsIsDeletedAndDefaultsLoad()
        {
            Write("{\"Version\":\"2.0.0.0\",\"SettingTable\":{\"NoSuchCommand\":[44]}}");

            Assert.True(PPKeyManager.InitSetting(dir));

            Assert.False(File.Exists(SettingFile));
            Assert.Equal(Sorted(Key.LeftCtrl, Key.Z), PPKeyManager.GetKeyByCommand(Command.Undo));
        }

        [Fact]
        public void KeyValidity()
        {
            Assert.True(PPKeyManager.IsKeyValid(Key.Return));
            Assert.True(PPKeyManager.IsKeyValid(Key.A));
            Assert.True(PPKeyManager.IsKeyValid(Key.F5));
            Assert.True(PPKeyManager.IsKeyValid(Key.OemComma));
            Assert.False(PPKeyManager.IsKeyValid(Key.LeftShift));
            Assert.False(PPKeyManager.IsKeyValid(Key.System));
        }

        [Fact]
        public void FriendlyKeysAndNames()
        {
            var pair = new CommandPair(Command.Undo, "Undo", new[] { Key.D5, Key.LeftAlt, Key.LeftShift, Key.LeftCtrl });
            Assert.Equal("Ctrl + Shift + Alt + 5", pair.FriendlyKeys);
            Assert.Equal("Alt + F4", new CommandPair(Command.Undo, "Undo", new[] { Key.F4, Key.LeftAlt }).FriendlyKeys);

            pair.Keys = new Key[0];
            pair.UpdateKeyFlags();
            Assert.Equal("---", pair.FriendlyKeys);

            Assert.Equal("PenHightlighter", PPKeyManager.GetCommandName(Command.PenHightlighter));
        }
    }
}
