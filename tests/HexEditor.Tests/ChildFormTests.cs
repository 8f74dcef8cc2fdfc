/*
 * Tests that drive a ChildForm from a temp file and check what it shows in its status-bar labels.
 * Each test writes bytes to the temp file, then opens and shows the form. Keys and characters go
 * to the form's DataGrid through its protected OnKeyDown and OnKeyPress handlers, called by
 * reflection. The grid's private Data field is read back the same way. Dispose closes every open
 * form and deletes the file after each test. Application.OpenForms is global to the process, so
 * the tests are not run in parallel; otherwise one test's Dispose would close another test's
 * forms.
 */
using System.Drawing;
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Miyabi.Tests
{
    public class ChildFormTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a fresh instance for each test, so each test gets its own temp path.
        /// </summary>
        private readonly string FilePathName = Path.GetTempFileName();

        static ChildFormTests()
        {
            // Mono の警告音はサウンドカードがないと回り続けるので、ALSA の null デバイスに流す
            var Config = Path.Combine(Path.GetTempPath(), "asound-null.conf");
            File.WriteAllText(Config, "pcm.!default { type null }\n");
            // This runs in the static constructor, so the variable is set before any test creates
            // a form.
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Config);
        }

        /// <summary>
        /// The file is rewritten on each call, so the form loads exactly Data. Show is called
        /// before any key is sent.
        /// </summary>
        private ChildForm Open(byte[] Data, bool IsReadOnly = false)
        {
            File.WriteAllBytes(FilePathName, Data);
            var _ChildForm = new ChildForm();
            _ChildForm.OpenFile(FilePathName, IsReadOnly);
            _ChildForm.Show();
            return _ChildForm;
        }

        /// <summary>
        /// Single throws if the form holds no DataGrid or more than one.
        /// </summary>
        private static DataGrid Grid(ChildForm _ChildForm) => _ChildForm.Controls.OfType<DataGrid>().Single();

        private static string Label(ChildForm _ChildForm, string Name) => ((StatusStrip)_ChildForm.Controls["StatusBar"]).Items[Name].Text;

        private static void Click(ChildForm _ChildForm, string Name) => ((Button)_ChildForm.Controls[Name]).PerformClick();

        /// <summary>
        /// This reads the grid's in-memory bytes rather than the file, which lets tests tell
        /// unsaved edits from saved ones.
        /// </summary>
        private static byte[] Bytes(ChildForm _ChildForm) =>
            MappedDataBlockTests.Bytes((MappedDataBlock)typeof(DataGrid).GetField("Data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Grid(_ChildForm)));

        // キー入力と同じ経路でグリッドに送る
        private static void Press(ChildForm _ChildForm, Keys KeyData) =>
            typeof(DataGrid).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Grid(_ChildForm), new object[] {new KeyEventArgs(KeyData)});

        /// <summary>
        /// Characters are sent one at a time and in order, as typed text would arrive.
        /// </summary>
        private static void Type(ChildForm _ChildForm, string Text)
        {
            foreach (var Char in Text)
            {
                typeof(DataGrid).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Grid(_ChildForm), new object[] {new KeyPressEventArgs(Char)});
            }
        }

        public void Dispose()
        {
            // ToList takes a snapshot first, because closing a form removes it from OpenForms
            // while the loop is walking it.
            foreach (var _Form in Application.OpenForms.Cast<Form>().ToList())
            {
                _Form.Close();
            }

            File.Delete(FilePathName);
        }

        [Fact]
        public void OpenedFileShowsTitleAddressesAndValuesAndJumpsAndRelays()
        {
            // Byte i holds i & 0xFF, so any address's value can be read off its low byte. Passing
            // true opens the file read-only, which the title reports.
            var _ChildForm = Open(Enumerable.Range(0, 0x1000).Select(i => (byte)i).ToArray(), true);
            Assert.Equal(Path.GetFileName(FilePathName) + " (Read Only)", _ChildForm.Text);
            Assert.Equal("0x0000'00000000", Label(_ChildForm, "AddressStartLabel"));
            Assert.EndsWith(" (4096)", Label(_ChildForm, "AddressEndLabel"));
            // Values are little-endian from the cursor: bytes 00 01 give Word 0x0100.
            Assert.Equal("Word: 0x0100  DWord: 0x03020100  QWord: 0x0706050403020100", Label(_ChildForm, "DataValueLabel"));

            // At 0xFFD the bytes are FD FE, giving Word 0xFEFD. Only three bytes remain, so the
            // DWord and QWord parts are left out of the label.
            _ChildForm.Controls["AddressTextBox"].Text = "0x0FFD";
            Click(_ChildForm, "AddressJumpButton");
            Assert.Equal("- 0x0000'00000FFF (4096)", Label(_ChildForm, "AddressEndLabel"));
            Assert.NotEqual("0x0000'00000000", Label(_ChildForm, "AddressStartLabel"));
            Assert.Equal("Word: 0xFEFD", Label(_ChildForm, "DataValueLabel"));

            // 0x1000 equals the file length, one past the last byte. The label stays at 0xFEFD, so
            // the cursor does not move.
            _ChildForm.Controls["AddressTextBox"].Text = "0x1000";
            Click(_ChildForm, "AddressJumpButton");
            Assert.Equal("Word: 0xFEFD", Label(_ChildForm, "DataValueLabel"));

            // Changing the column count moves the first visible address but keeps the cursor and
            // the end address.
            var Start = Label(_ChildForm, "AddressStartLabel");
            ((ComboBox)_ChildForm.Controls["NumberOfColumnsComboBox"]).SelectedIndex = 0;
            Assert.NotEqual(Start, Label(_ChildForm, "AddressStartLabel"));
            Assert.Equal("- 0x0000'00000FFF (4096)", Label(_ChildForm, "AddressEndLabel"));
            Assert.Equal("Word: 0xFEFD", Label(_ChildForm, "DataValueLabel"));
        }

        [Fact]
        public void MainFormMenuReachesTheActiveChild()
        {
            var _MainForm = new MainForm();
            _MainForm.Show();
            Assert.Equal(new[] {"&File", "&Edit", "&View", "&Help"}, _MainForm.MainMenuStrip.Items.Cast<ToolStripItem>().Select(Item => Item.Text));
            File.WriteAllBytes(FilePathName, new byte[] {1, 2});
            var _ChildForm = new ChildForm {MdiParent = _MainForm};
            _ChildForm.OpenFile(FilePathName, false);
            _ChildForm.Show();
            // The child is activated so that the main menu's commands reach it.
            _ChildForm.Activate();

            ((ToolStripMenuItem)_MainForm.MainMenuStrip.Items[1]).DropDownItems[0].PerformClick();
            // The first Edit item grows the two-byte file by 0x80 bytes, the same amount
            // InsertAsciiCode adds in the edit test.
            Assert.Equal(2 + 0x80, Bytes(_ChildForm).Length);
        }

        [Fact]
        public void FontSettingsRelayTheGrid()
        {
            var _ChildForm = Open(new byte[0x1000]);
            var End = Label(_ChildForm, "AddressEndLabel");
            _ChildForm.SetFontSettings("Courier New", 32, Color.Red, Color.White);
            // A larger font changes the end label, so font settings pass through to the grid's
            // layout.
            Assert.NotEqual(End, Label(_ChildForm, "AddressEndLabel"));
        }

        [Fact]
        public void KeysEditBytesAndUndoRestoresThem()
        {
            var Original = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            var _ChildForm = Open(Original);
            // '4' and '1' overwrite byte 0 with 0x41, and 'g' is ignored because it is not a hex
            // digit.
            Type(_ChildForm, "4g1");
            Press(_ChildForm, Keys.Insert);
            Assert.Equal("Insert", Label(_ChildForm, "InputModeLabel"));
            // In insert mode, 0x7F goes in at offset 1. Tab moves input to the text side, where
            // 'Z' is inserted. Delete removes the old 0x01 after the cursor, and Back removes 'Z'.
            // The data ends at 41 7F 02 03 and stays 16 bytes long.
            Type(_ChildForm, "7F");
            Press(_ChildForm, Keys.Tab);
            Type(_ChildForm, "Z");
            Press(_ChildForm, Keys.Delete);
            Press(_ChildForm, Keys.Back);
            Assert.Equal(new byte[] {0x41, 0x7F, 2, 3}, Bytes(_ChildForm).Take(4));
            Assert.Equal(16, Bytes(_ChildForm).Length);
            Assert.Equal("Changed", Label(_ChildForm, "SaveStateLabel"));

            // Seven undos bring back the original bytes and clear the changed state.
            for (var i = 0; i < 7; i++)
            {
                Press(_ChildForm, Keys.Control | Keys.Z);
            }
            Assert.Equal(Original, Bytes(_ChildForm));
            Assert.Equal("", Label(_ChildForm, "SaveStateLabel"));

            _ChildForm.InsertAsciiCode();
            // Bytes 0 to 0x7F go in at offset 2, and a single undo takes them all out again.
            Assert.Equal(Enumerable.Range(0, 0x80).Select(i => (byte)i), Bytes(_ChildForm).Skip(2).Take(0x80));
            Press(_ChildForm, Keys.Control | Keys.Z);
            Assert.Equal(Original, Bytes(_ChildForm));
        }

        [Fact]
        public void ReadOnlyFileRefusesEditsAndSave()
        {
            // Typing, Delete, InsertAsciiCode and Save all leave both the memory and the file
            // unchanged.
            var Original = new byte[] {1, 2, 3};
            var _ChildForm = Open(Original, true);
            Type(_ChildForm, "9");
            Press(_ChildForm, Keys.Delete);
            _ChildForm.InsertAsciiCode();
            _ChildForm.Save();
            Assert.Equal(Original, Bytes(_ChildForm));
            Assert.Equal(Original, File.ReadAllBytes(FilePathName));
            Assert.Equal("", Label(_ChildForm, "SaveStateLabel"));
        }

        [Fact]
        public void SaveWritesTheEditedBlocksAndShowsThemAgain()
        {
            var _ChildForm = Open(new byte[] {0, 1, 2, 3, 4, 5, 6, 7});
            // Two Rights put the cursor at offset 2, where "AB" overwrites it with 0xAB. In insert
            // mode, "xy" is then added on the text side. Ctrl+End and Back remove the last byte,
            // 7, leaving nine bytes.
            Press(_ChildForm, Keys.Right);
            Press(_ChildForm, Keys.Right);
            Type(_ChildForm, "AB");
            Press(_ChildForm, Keys.Insert);
            Press(_ChildForm, Keys.Tab);
            Type(_ChildForm, "xy");
            Press(_ChildForm, Keys.Control | Keys.End);
            Press(_ChildForm, Keys.Back);
            var Expected = new byte[] {0, 1, 0xAB, (byte)'x', (byte)'y', 3, 4, 5, 6};

            _ChildForm.Save();
            Assert.Equal(Expected, File.ReadAllBytes(FilePathName));
            Assert.Equal(Expected, Bytes(_ChildForm));
            Assert.Equal("", Label(_ChildForm, "SaveStateLabel"));
        }

        [Fact]
        public void SearchFindsHexAndStringsOnwardsAndBackwards()
        {
            // "abc" starts at 0, 6 and 0xC, and "XYZ" starts at 3 and 9.
            var _ChildForm = Open(Encoding.ASCII.GetBytes("abcXYZabcXYZabc"));
            var SearchTextBox = _ChildForm.Controls["SearchTextBox"];
            // Hex input "58 59" is "XY", found at 3.
            SearchTextBox.Text = "58 59";
            Click(_ChildForm, "SearchButton");
            Assert.Equal("Search Address: 3", Label(_ChildForm, "SearchDataStateLabel"));

            ((RadioButton)_ChildForm.Controls["SearchStringRadioButton"]).Checked = true;
            SearchTextBox.Text = "abc";
            // The string search starts past the cursor at 3, so it finds 6 rather than 0. The
            // label shows the address in hex, so 12 appears as C.
            Click(_ChildForm, "SearchButton");
            Assert.Equal("Search Address: 6", Label(_ChildForm, "SearchDataStateLabel"));
            Click(_ChildForm, "SearchNextButton");
            Assert.Equal("Search Address: C", Label(_ChildForm, "SearchDataStateLabel"));
            Click(_ChildForm, "SearchBackButton");
            Assert.Equal("Search Address: 6", Label(_ChildForm, "SearchDataStateLabel"));
            Assert.StartsWith("Word: 0x6261", Label(_ChildForm, "DataValueLabel"));

            SearchTextBox.Text = "abd";
            Click(_ChildForm, "SearchButton");
            // A failed search clears the label and leaves the cursor at 6.
            Assert.Equal("", Label(_ChildForm, "SearchDataStateLabel"));

            Press(_ChildForm, Keys.Insert);
            // In insert mode, 0x64 ('d') goes in at 6, making "abcXYZdabc…", so a backward search
            // for "Zda" finds 5.
            Type(_ChildForm, "64");
            SearchTextBox.Text = "Zda";
            Click(_ChildForm, "SearchBackButton");
            Assert.Equal("Search Address: 5", Label(_ChildForm, "SearchDataStateLabel"));
        }
    }
}
