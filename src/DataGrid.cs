/*
 * Displays a chain of data blocks as rows of addresses, hex byte pairs and printable characters,
 * and turns keyboard and mouse input into byte edits, undo, search and saving. The cursor address,
 * the column flag and the nibble flag together decide where the next keystroke lands. Cursor moves
 * go through MoveCursor, which clamps the address, scrolls TopRow to keep it in view and calls
 * UpdateView. UpdateView syncs the scroll bar, reports addresses, values and the changed state to
 * the child form, then repaints. Edits are recorded for Ctrl+Z, and saving writes a temporary
 * file, replaces the target and reopens it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Miyabi.Properties;

namespace Miyabi
{
    /// <summary>
    /// アドレス、16 進数、文字の列でデータを表示して編集するコントロール
    /// </summary>
    internal class DataGrid : Control
    {
        // 報告先の子ウィンドウ
        private readonly ChildForm _ChildForm;

        // 縦スクロールバー
        private readonly VScrollBar _VScrollBar = new VScrollBar { Dock = DockStyle.Right };

        // データ
        private MappedDataBlock Data = new MappedDataFirstBlock();

        // 編集履歴
        private readonly MappedDataResultManager ResultManager = new MappedDataResultManager();

        // ファイル
        private string FilePathName;
        /// <summary>
        /// Set by OpenFile; when true, Edit and Save refuse with a warning sound instead of
        /// changing the data or the file.
        /// </summary>
        private bool IsReadOnly;

        // 入力モード
        private CursorInputMode InputMode = CursorInputMode.Overwrite;

        // カーソルのアドレス
        private long CursorAddress;

        // true は文字の列、false は 16 進数の列
        private bool IsCharColumn;

        // true は 16 進数の下位桁を待っている
        private bool IsLowNibble;

        // 表示先頭の行
        private long TopRow;

        // 列数
        private int NumberOfColumns = 16;

        // フォント設定
        private string FontName = Settings.Default.FontName;
        /// <summary>
        /// These start from the user settings; SetFontSettings replaces them and rebuilds the
        /// cells.
        /// </summary>
        private float FontSize = Settings.Default.FontSize;
        private Color FontColor = Settings.Default.FontColor;
        private Color BackgroundColor = Settings.Default.BackgroundColor;

        // セル
        private AddressCell _AddressCell;
        /// <summary>
        /// HexCell and TextCell share one layout scheme: WidthOffset is the left edge of the column
        /// and Width is one byte's slot, three characters wide for hex and one for text.
        /// </summary>
        private CharCell HexCell;
        private CharCell TextCell;
        private CursorCell _CursorCell;

        // 検索
        private long LastFoundAddress = -1;
        /// <summary>
        /// IsSearching stops a second search from starting while Scan pumps messages; a call during
        /// a search sets IsAbortSearching instead, and Scan checks it periodically.
        /// </summary>
        private bool IsSearching;
        private bool IsAbortSearching;

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="_ChildForm">表示を報告する子ウィンドウ</param>
        public DataGrid(ChildForm _ChildForm)
        {
            this._ChildForm = _ChildForm;
            // LayoutCells must run before anything uses VisibleRows, which divides by the address
            // cell height.
            LayoutCells();
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Dragging the scroll bar sets the top row directly; UpdateView clamps it and
            // repaints.
            _VScrollBar.Scroll += (sender, e) =>
            {
                TopRow = e.NewValue;
                UpdateView();
            };
            Controls.Add(_VScrollBar);
        }

        // 表示先頭アドレス
        private long StartAddress => TopRow * NumberOfColumns;

        // 表示できる行数
        private int VisibleRows => Math.Max(1, ClientSize.Height / _AddressCell.Height);

        /// <summary>
        /// データ長を得る
        /// </summary>
        /// <returns>全ブロックの長さの合計</returns>
        private long GetDataLength()
        {
            // The length is the sum over the linked blocks reached through Next from the first
            // block, so it is recomputed on every call rather than cached.
            long Length = 0;
            for (var Block = Data; Block != null; Block = Block.Next)
            {
                Length += Block.Length;
            }

            return Length;
        }

        /// <summary>
        /// フォント設定を変更する
        /// </summary>
        public void SetFontSettings(string FontName, float FontSize, Color FontColor, Color BackgroundColor)
        {
            this.FontName = FontName;
            this.FontSize = FontSize;
            this.FontColor = FontColor;
            this.BackgroundColor = BackgroundColor;
            // Passing the current column count rebuilds the cells with the new font and brings the
            // cursor back into view.
            SetNumberOfColumns(NumberOfColumns);
        }

        public void SetFontName(string FontName)
        {
            SetFontSettings(FontName, FontSize, FontColor, BackgroundColor);
        }

        public void SetFontSize(float FontSize)
        {
            SetFontSettings(FontName, FontSize, FontColor, BackgroundColor);
        }

        /// <summary>
        /// 列数を変更し、カーソルを表示範囲に入れる
        /// </summary>
        /// <param name="NumberOfColumns">列数</param>
        public void SetNumberOfColumns(int NumberOfColumns)
        {
            // This runs before the field changes: StartAddress still uses the old column count,
            // and dividing by the new count keeps the same first address on screen. For example,
            // TopRow 10 with 16 columns starts at 160; switching to 8 columns gives TopRow 20.
            TopRow = StartAddress / NumberOfColumns;
            this.NumberOfColumns = NumberOfColumns;
            LayoutCells();
            MoveCursor(CursorAddress);
        }

        /// <summary>
        /// フォントと列数からセルを作る
        /// </summary>
        private void LayoutCells()
        {
            // The size is in pixels, matching the stored setting.
            var CellFont = new Font(FontName, FontSize, FontStyle.Regular, GraphicsUnit.Pixel);
            var CharSize = TextRenderer.MeasureText("0", CellFont, Size.Empty, TextFormatFlags.NoPadding);
            // Two pixels are added to the character height so that rows don't touch.
            var CellHeight = CharSize.Height + 2;
            // The address column is as wide as a sample twelve-digit address plus two characters
            // of gap.
            var HexOffset = TextRenderer.MeasureText("0x0000'00000000", CellFont, Size.Empty, TextFormatFlags.NoPadding).Width + CharSize.Width * 2;
            // Each hex byte takes three character widths (two digits and a space), and the text
            // column begins after all hex slots plus one character. For example, with a character
            // width of 10, an address width of 150 and 16 columns, HexOffset is 170 and TextOffset
            // is 170 + 480 + 10 = 660.
            var TextOffset = HexOffset + CharSize.Width * 3 * NumberOfColumns + CharSize.Width;

            _AddressCell = new AddressCell(0, 0, HexOffset, CellHeight);
            HexCell = new CharCell(HexOffset, 0, CharSize.Width * 3, CellHeight, HexOffset, NumberOfColumns);
            TextCell = new CharCell(TextOffset, 0, CharSize.Width, CellHeight, TextOffset, NumberOfColumns);
            _CursorCell = new CursorCell(0, 0, CellHeight);
            // All four cells share one font and one color pair, so the rows line up across the
            // columns.
            foreach (var _Cell in new Cell[] {_AddressCell, HexCell, TextCell, _CursorCell})
            {
                _Cell.Font = CellFont;
                _Cell.FontColor = FontColor;
                _Cell.BackgroundColor = BackgroundColor;
            }
        }

        /// <summary>
        /// ファイルを開く
        /// </summary>
        /// <param name="FilePathName">開くファイルのパス</param>
        /// <param name="IsReadOnly">true の場合 read only で開く</param>
        public void OpenFile(string FilePathName, bool IsReadOnly)
        {
            // The new block is loaded before the old data is released, so if inserting the file
            // throws, the current data and state stay as they were.
            var NewData = new MappedDataFirstBlock();
            NewData.DoOperation(MappedDataOperation.InsertFile, 0, 0, FilePathName);
            Data.RemoveAll();
            Data = NewData;
            this.FilePathName = FilePathName;
            this.IsReadOnly = IsReadOnly;
            // The edit history belongs to the previous data and cannot be undone against the new
            // file.
            ResultManager.Clear();

            _ChildForm.SetTitle(Path.GetFileName(FilePathName), IsReadOnly);
            _ChildForm.SetInputMode(InputMode);
            // MoveCursor clamps the kept cursor address to the new length and refreshes the view.
            MoveCursor(CursorAddress);
        }

        /// <summary>
        /// カーソルを指定アドレスに移動する
        /// </summary>
        /// <param name="Address">アドレス</param>
        public void SetAddress(long Address)
        {
            // データの範囲外は受け付けない
            if (Address < 0 || GetDataLength() <= Address)
            {
                // Unlike MoveCursor, this public entry rejects an address equal to the length, so
                // only existing bytes can be selected.
                throw new ArgumentOutOfRangeException(nameof(Address));
            }

            MoveCursor(Address);
        }

        /// <summary>
        /// カーソルを移動して表示範囲に入れる
        /// </summary>
        /// <param name="Address">アドレス (データの範囲に収める)</param>
        private void MoveCursor(long Address)
        {
            // The upper bound is the length itself, not the length minus one, so the cursor may
            // sit one past the last byte, where typing appends. For example, with 100 bytes, 150
            // becomes 100 and -5 becomes 0.
            CursorAddress = Math.Max(0, Math.Min(Address, GetDataLength()));
            // Any move abandons a half-typed hex byte, so the next digit starts a new high nibble.
            IsLowNibble = false;

            var Row = CursorAddress / NumberOfColumns;
            // The view scrolls only as far as needed: up so the cursor row comes first, or down so
            // it comes last. For example, with 10 visible rows and TopRow 0, cursor row 12 gives
            // TopRow 3.
            if (Row < TopRow)
            {
                TopRow = Row;
            }
            else if (TopRow + VisibleRows <= Row)
            {
                TopRow = Row - VisibleRows + 1;
            }

            UpdateView();
        }

        /// <summary>
        /// スクロールバーとステータスバーを更新して再描画する
        /// </summary>
        private void UpdateView()
        {
            var Length = GetDataLength();
            var Rows = VisibleRows;
            // The highest allowed top row is the row that holds the end position, so the last data
            // row and the append position stay reachable.
            TopRow = Math.Max(0, Math.Min(TopRow, Length / NumberOfColumns));

            // With LargeChange equal to the visible rows, the largest value the scroll bar can
            // reach is Maximum - LargeChange + 1, which equals Length / NumberOfColumns. For
            // example, 100 bytes, 16 columns and 10 rows give Maximum 15 and a highest value of 6.
            _VScrollBar.LargeChange = Rows;
            _VScrollBar.Maximum = (int)(Length / NumberOfColumns) + Rows - 1;
            _VScrollBar.Value = (int)TopRow;

            _ChildForm.SetStartAddress(StartAddress);
            // The end address is the last byte shown, limited by the data length; for empty data
            // it is -1.
            _ChildForm.SetEndAddress(Math.Min(StartAddress + Rows * NumberOfColumns, Length) - 1, Length);
            _ChildForm.SetDataValue(GetDataValue(Length));
            // Any entry in the edit history counts as an unsaved change.
            _ChildForm.SetSaveState(ResultManager.Count > 0 ? Resources.DataChangedString : "");
            Invalidate();
        }

        /// <summary>
        /// カーソル位置の Word, DWord, QWord (リトルエンディアン) を得る
        /// </summary>
        /// <param name="Length">データ長</param>
        /// <returns>データの終わりを越えない値だけを並べた文字列</returns>
        private string GetDataValue(long Length)
        {
            var Text = "";
            ulong Value = 0;
            // Bytes are read upward from the cursor, each shifted 8 bits further, so the first
            // byte is the least significant. For example, bytes 01 02 03 04 give Word 0x0201 and
            // DWord 0x04030201. A part is added only when all of its bytes exist, so with fewer
            // than two bytes left the text stays empty.
            for (var i = 0; i < 8 && CursorAddress + i < Length; i++)
            {
                Value |= (ulong)Data[CursorAddress + i] << (8 * i);
                if (i == 1)
                {
                    Text = "Word: 0x" + Value.ToString("X4");
                }
                else if (i == 3)
                {
                    Text += "  DWord: 0x" + Value.ToString("X8");
                }
                else if (i == 7)
                {
                    Text += "  QWord: 0x" + Value.ToString("X16");
                }
            }

            return Text;
        }

        /// <summary>
        /// 描画する
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            var _Graphics = e.Graphics;
            var Length = GetDataLength();
            // EndAddress is one past the last address the visible rows can hold.
            var EndAddress = StartAddress + VisibleRows * NumberOfColumns;
            _Graphics.Clear(BackgroundColor);

            // セルを先頭の位置に戻す
            foreach (var _Cell in new Cell[] {_AddressCell, HexCell, TextCell})
            {
                // Cells go back to their layout position before each paint, since the drawing
                // below starts from X and Y and steps on through Next.
                _Cell.X = _Cell.Location.X;
                _Cell.Y = _Cell.Location.Y;
            }

            // The address loop uses <= Length so that a row is still labelled when the end
            // position starts a new row. For example, 32 bytes with 16 columns label
            // 0x0000'00000000, 0x0000'00000010 and 0x0000'00000020.
            for (var Address = StartAddress; Address <= Length && Address < EndAddress; Address += NumberOfColumns)
            {
                // The address is shown as bits 32 to 47, an apostrophe, then the low 32 bits.
                _AddressCell.Draw(_Graphics, "0x" + (Address >> 32 & 0xFFFF).ToString("X4") + "'" + (Address & 0xFFFFFFFF).ToString("X8"));
                _AddressCell.Next();
            }

            for (var Address = StartAddress; Address < Length && Address < EndAddress; Address++)
            {
                var Value = (byte)Data[Address];
                HexCell.Draw(_Graphics, Value.ToString("X2"));
                TextCell.Draw(_Graphics, Value);
                HexCell.Next();
                TextCell.Next();
            }

            // カーソルは選択中の列に描く
            var Offset = CursorAddress - StartAddress;
            // The cursor is drawn only inside the visible rows; it may be on the end position,
            // which has no byte.
            if (0 <= Offset && CursorAddress < EndAddress)
            {
                var _Cell = IsCharColumn ? TextCell : HexCell;
                // A hex slot is three characters wide, so Width / 3 shifts the cursor one
                // character to the low digit once the high digit has been typed.
                _CursorCell.X = _Cell.WidthOffset + (int)(Offset % NumberOfColumns) * _Cell.Width + (IsLowNibble ? _Cell.Width / 3 : 0);
                _CursorCell.Y = (int)(Offset / NumberOfColumns) * _Cell.Height;
                _CursorCell.Draw(_Graphics, FontColor);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Resizing changes VisibleRows, so the scroll range and the end address must be
            // recomputed.
            UpdateView();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A standard wheel notch of 120 moves 3 rows. Wheel up gives a positive Delta and
            // scrolls toward the start, and UpdateView clamps the result.
            TopRow -= e.Delta / 40;
            UpdateView();
        }

        /// <summary>
        /// クリックした列とアドレスにカーソルを置く
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // A click at or right of the text column's left edge selects the text column;
            // everything to its left, including the address column, maps to hex.
            IsCharColumn = TextCell.WidthOffset <= e.X;
            var _Cell = IsCharColumn ? TextCell : HexCell;
            // The column is clamped to the row, so clicks left of the byte area go to the first
            // byte and clicks past its right edge go to the last. For example, WidthOffset 170,
            // Width 30 and X 265 give column 3.
            var Column = Math.Max(0, Math.Min((e.X - _Cell.WidthOffset) / _Cell.Width, NumberOfColumns - 1));
            // The row is counted from the top of the view; MoveCursor clamps addresses beyond the
            // data.
            MoveCursor(StartAddress + e.Y / _Cell.Height * NumberOfColumns + Column);
        }

        /// <summary>
        /// 矢印キーと Tab キーをフォーカス移動に使わせない
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            // Returning true sends these keys to OnKeyDown instead of letting them move focus to
            // another control.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.Tab:
                    return true;
            }

            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// カーソル移動、入力モード、削除、元に戻す
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // PageSize is the byte count of one screen; RowStart is the first address of the
            // cursor's row.
            var PageSize = (long)VisibleRows * NumberOfColumns;
            var RowStart = CursorAddress - CursorAddress % NumberOfColumns;

            switch (e.KeyCode)
            {
                case Keys.Left:
                    MoveCursor(CursorAddress - 1);
                    break;
                case Keys.Right:
                    MoveCursor(CursorAddress + 1);
                    break;
                case Keys.Up:
                    MoveCursor(CursorAddress - NumberOfColumns);
                    break;
                case Keys.Down:
                    MoveCursor(CursorAddress + NumberOfColumns);
                    break;
                case Keys.PageUp:
                    // The view and the cursor move by one page together, so the cursor keeps its
                    // place on screen.
                    TopRow -= VisibleRows;
                    MoveCursor(CursorAddress - PageSize);
                    break;
                case Keys.PageDown:
                    TopRow += VisibleRows;
                    MoveCursor(CursorAddress + PageSize);
                    break;
                case Keys.Home:
                    MoveCursor(e.Control ? 0 : RowStart);
                    break;
                case Keys.End:
                    // Ctrl+End asks for long.MaxValue, which MoveCursor clamps to the end position
                    // past the last byte.
                    MoveCursor(e.Control ? long.MaxValue : RowStart + NumberOfColumns - 1);
                    break;
                case Keys.Tab:
                    IsCharColumn = !IsCharColumn;
                    // MoveCursor redraws the cursor in the other column and clears any pending low
                    // nibble.
                    MoveCursor(CursorAddress);
                    break;
                case Keys.Insert:
                    InputMode = InputMode == CursorInputMode.Insert ? CursorInputMode.Overwrite : CursorInputMode.Insert;
                    _ChildForm.SetInputMode(InputMode);
                    break;
                case Keys.Delete:
                    // Delete removes the byte under the cursor, and only when there is one; the
                    // cursor stays and is clamped to the shorter data.
                    if (CursorAddress < GetDataLength() && Edit(MappedDataOperation.Delete, CursorAddress, null))
                    {
                        MoveCursor(CursorAddress);
                    }
                    break;
                case Keys.Back:
                    // Backspace removes the byte before the cursor and moves the cursor onto that
                    // address.
                    if (0 < CursorAddress && Edit(MappedDataOperation.Delete, CursorAddress - 1, null))
                    {
                        MoveCursor(CursorAddress - 1);
                    }
                    break;
                case Keys.Z when e.Control:
                    // Undo pops the most recent edit result and reverts it; MoveCursor then clamps
                    // the cursor in case the data got shorter.
                    if (0 < ResultManager.Count)
                    {
                        Data.UnDoOperation(ResultManager.Pop());
                        MoveCursor(CursorAddress);
                    }
                    break;
            }
        }

        /// <summary>
        /// 16 進数の列では 16 進数、文字の列では表示できる文字を入力する
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);

            if (IsCharColumn)
            {
                // Only printable ASCII from space to tilde is accepted, and the cursor advances
                // only when the edit was allowed.
                if (0x20 <= e.KeyChar && e.KeyChar <= 0x7E && InputByte((byte)e.KeyChar))
                {
                    MoveCursor(CursorAddress + 1);
                }
            }
            else if (Uri.IsHexDigit(e.KeyChar))
            {
                var Digit = Convert.ToInt32(e.KeyChar.ToString(), 16);
                // A byte takes two keystrokes: the first writes the high nibble and the second
                // completes the byte. For example, when overwriting 0x3C, typing A gives 0xAC and
                // then 5 gives 0xA5.
                if (IsLowNibble)
                {
                    // 下位桁を入力したら次のバイトに進む
                    if (Edit(MappedDataOperation.Update, CursorAddress, new[] {(byte)(Data[CursorAddress] & 0xF0 | Digit)}))
                    {
                        MoveCursor(CursorAddress + 1);
                    }
                }
                else
                {
                    // In overwrite mode on an existing byte, the old low nibble is kept. When
                    // inserting, or at the end, the new byte starts with a low nibble of 0, so
                    // typing A inserts 0xA0, which the next digit then updates.
                    var Low = InputMode == CursorInputMode.Overwrite && CursorAddress < GetDataLength() ? Data[CursorAddress] & 0x0F : 0;
                    // IsLowNibble turns true only if the edit was allowed, so after a read-only
                    // refusal the next digit is still a high nibble.
                    IsLowNibble = InputByte((byte)(Digit << 4 | Low));
                    // UpdateView is used instead of MoveCursor because MoveCursor would clear
                    // IsLowNibble.
                    UpdateView();
                }
            }
        }

        /// <summary>
        /// カーソル位置に 1 バイトを上書き、または挿入する (データの終わりでは追加する)
        /// </summary>
        private bool InputByte(byte Value)
        {
            // At the end position there is no byte to update, so input there always inserts, even
            // in overwrite mode.
            var IsInsert = InputMode == CursorInputMode.Insert || CursorAddress == GetDataLength();
            return Edit(IsInsert ? MappedDataOperation.InsertData : MappedDataOperation.Update, CursorAddress, new[] {Value});
        }

        /// <summary>
        /// 1 バイトを編集 (挿入はデータ全体) して履歴に積む。表示の更新は呼び出し側が行う
        /// </summary>
        /// <returns>read only で拒否した場合は false</returns>
        private bool Edit(MappedDataOperation Operation, long Address, byte[] OperationData)
        {
            // In read-only mode the edit is refused with a warning sound and nothing changes.
            if (IsReadOnly)
            {
                MainForm.PlaySoundWarning();
                return false;
            }

            // Each accepted edit pushes its result to the history, which feeds Ctrl+Z and the
            // unsaved-change marker.
            ResultManager.Push(Data.DoOperation(Operation, Address, 1, OperationData));
            return true;
        }

        /// <summary>
        /// アスキーコード 0x00 から 0x7F をカーソル位置に挿入する
        /// </summary>
        public void InsertAsciiCode()
        {
            // Inserts the 128 bytes 0x00 to 0x7F in order at the cursor; the cursor itself does
            // not move.
            if (Edit(MappedDataOperation.InsertData, CursorAddress, Enumerable.Range(0, 0x80).Select(i => (byte)i).ToArray()))
            {
                UpdateView();
            }
        }

        /// <summary>
        /// データを保存する
        /// </summary>
        public void Save()
        {
            if (IsReadOnly)
            {
                MainForm.PlaySoundWarning();
                return;
            }

            // Save writes to the path the data was opened from.
            WriteFile(FilePathName);
        }

        /// <summary>
        /// 別名で保存する
        /// </summary>
        public void SaveAs()
        {
            // The dialog starts with the current file name; cancelling writes nothing.
            using (var _SaveFileDialog = new SaveFileDialog {FileName = Path.GetFileName(FilePathName)})
            {
                if (_SaveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    WriteFile(_SaveFileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// 隣の一時ファイルに書いてからファイルを置き換え、開き直す
        /// </summary>
        /// <param name="SaveFilePathName">保存先のパス</param>
        private void WriteFile(string SaveFilePathName)
        {
            // The temporary file is created in the target's own directory under a random name, so
            // the final move is a rename within the same folder.
            var TempFilePathName = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SaveFilePathName)), Path.GetRandomFileName());
            try
            {
                // CreateNew fails if a file with that name already exists, so nothing is
                // overwritten at this step.
                using (var _FileStream = new FileStream(TempFilePathName, FileMode.CreateNew))
                {
                    var Length = GetDataLength();
                    // Writes the whole data, from address 0 through its full length.
                    Data.Write(_FileStream, 0, Length, 0, Length);
                }
            }
            catch
            {
                // 書き込みに失敗したら元のファイルはそのまま
                File.Delete(TempFilePathName);
                MainForm.PlaySoundWarning();
                return;
            }

            // ファイルブロックがファイルを開いているので、解放してから置き換える
            Data.RemoveAll();
            // The target is deleted first because File.Move does not overwrite an existing file.
            File.Delete(SaveFilePathName);
            File.Move(TempFilePathName, SaveFilePathName);
            // Reopening rebuilds the data from the saved file, clears the history and always opens
            // the file writable.
            OpenFile(SaveFilePathName, false);
        }

        /// <summary>
        /// データを検索する。検索中に呼ばれたら検索を中止する
        /// </summary>
        /// <param name="Text">検索文字列</param>
        /// <param name="IsHex">true は 16 進数</param>
        /// <param name="IsBack">true は後方向に検索する</param>
        /// <param name="IsNext">次を検索する</param>
        public void SearchData(string Text, bool IsHex, bool IsBack, bool IsNext)
        {
            if (IsSearching)
            {
                // A call during a running search acts as the abort request; Scan sees the flag the
                // next time it processes messages.
                IsAbortSearching = true;
                return;
            }

            var Hex = Text.Replace(" ", "");
            // Text is searched as UTF-8 bytes. Hex input drops its spaces and must have an even
            // number of hex digits; for example, "4D 5A" becomes the bytes 0x4D 0x5A. Anything
            // else gives an empty pattern, which is refused with a warning.
            var Pattern = !IsHex ? Encoding.UTF8.GetBytes(Text)
                : Hex.Length % 2 != 0 || !Hex.All(Uri.IsHexDigit) ? new byte[0]
                : Enumerable.Range(0, Hex.Length / 2).Select(i => Convert.ToByte(Hex.Substring(i * 2, 2), 16)).ToArray();
            if (Pattern.Length == 0)
            {
                MainForm.PlaySoundWarning();
                return;
            }

            // A backward search starts one before the last match, or one before the cursor if
            // there was none. A next search forward starts one after the last match; otherwise the
            // search begins at the cursor. For example, a last match at 100 gives 99 backward and
            // 101 forward.
            var Start = IsBack ? (LastFoundAddress < 0 ? CursorAddress : LastFoundAddress) - 1
                : IsNext && 0 <= LastFoundAddress ? LastFoundAddress + 1 : CursorAddress;
            IsSearching = true;
            IsAbortSearching = false;
            // The button shows the abort text while the search runs, and finally restores it
            // whatever the outcome.
            _ChildForm.SetSearchButtonText(Resources.SearchAbortString);
            try
            {
                // An aborted search ends in the empty catch, so it reports nothing and leaves the
                // cursor and the last match as they were.
                var Address = Scan(Pattern, Start, IsBack ? -1 : 1);
                // The state is reported even when nothing is found, as -1.
                _ChildForm.SetSearchDataState(Address);
                if (Address < 0)
                {
                    MainForm.PlaySoundWarning();
                }
                else
                {
                    LastFoundAddress = Address;
                    MoveCursor(Address);
                }
            }
            catch (MappedDataAbortSearchingException)
            {
            }
            finally
            {
                IsSearching = false;
                _ChildForm.SetSearchButtonText(Resources.SearchString);
            }
        }

        /// <summary>
        /// Start から Step の向きに Pattern を探す
        /// </summary>
        /// <returns>見つけたアドレス、見つからなければ -1</returns>
        private long Scan(byte[] Pattern, long Start, int Step)
        {
            // Last is the highest address where the whole pattern still fits; if the pattern is
            // longer than the data, it is negative and the loop never runs.
            var Last = GetDataLength() - Pattern.Length;
            // A backward search that starts past Last begins at Last instead.
            for (var Address = Step < 0 ? Math.Min(Start, Last) : Start; 0 <= Address && Address <= Last; Address += Step)
            {
                // 中止ボタンを受け付ける
                if (Address % 0x10000 == 0)
                {
                    // Every 0x10000 addresses, pending window messages are processed so the abort
                    // click can arrive; an abort throws to leave the loop and return to
                    // SearchData.
                    Application.DoEvents();
                    if (IsAbortSearching)
                    {
                        throw new MappedDataAbortSearchingException();
                    }
                }

                var i = 0;
                // Bytes are compared in order, stopping at the first mismatch.
                while (i < Pattern.Length && Data[Address + i] == Pattern[i])
                {
                    i++;
                }

                if (i == Pattern.Length)
                {
                    return Address;
                }
            }

            return -1;
        }

        /// <summary>
        /// データのブロックを解放する
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releasing the blocks on disposal frees what they hold, including the opened
                // file.
                Data.RemoveAll();
            }

            base.Dispose(disposing);
        }
    }
}
