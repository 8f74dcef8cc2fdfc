/*
 * Manages one file window. It owns a DataGrid that is given this form at construction and does the
 * viewing and editing, and it forwards file opening, saving, ASCII insertion and font changes
 * straight to that grid. The public Set* methods turn values such as input mode, displayed address
 * range, cursor value, save state and last search hit into status-bar text. User input flows the
 * other way: the three search buttons, the address-jump button and the column combo box read their
 * controls, parse them and call the grid. It beeps through MainForm.PlaySoundWarning when the
 * search text is empty or an address or column choice fails.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Miyabi.Properties;

namespace Miyabi
{
    /// <summary>
    /// 子ウィンドウ
    /// </summary>
    public class ChildForm : Form
    {
        // DataGrid
        private DataGrid DataGridPanel;

        // コンテナ
        private IContainer components = null;

        // StatusBar
        private StatusStrip StatusBar;

        // 入力モード
        private ToolStripStatusLabel InputModeLabel;

        // 表示先頭アドレス
        private ToolStripStatusLabel AddressStartLabel;

        // 表示終了アドレス
        private ToolStripStatusLabel AddressEndLabel;

        // データ保存ステータス
        private ToolStripStatusLabel SaveStateLabel;

        // 検索文字列テキストボックス
        private TextBox SearchTextBox;

        // 検索タイプ
        private RadioButton SearchHexRadioButton;
        /// <summary>
        /// Choosing this button unchecks SearchHexRadioButton, and that checked state is the only
        /// thing Search reads to decide IsHex.
        /// </summary>
        private RadioButton SearchStringRadioButton;

        // 検索ボタン
        private Button SearchButton;
        /// <summary>
        /// Wired to SearchBackButton_Click, which searches with IsBack true.
        /// </summary>
        private Button SearchBackButton;
        /// <summary>
        /// Wired to SearchNextButton_Click, which searches with IsNext true.
        /// </summary>
        private Button SearchNextButton;

        // アドレスジャンプ
        private TextBox AddressTextBox;
        /// <summary>
        /// Its click handler reads AddressTextBox through AddressRegex and passes the parsed value
        /// to DataGridPanel.SetAddress.
        /// </summary>
        private Button AddressJumpButton;

        // 列数
        private ComboBox NumberOfColumnsComboBox;

        // 見つかったデータの場所
        private ToolStripStatusLabel SearchDataStateLabel;

        // データ表示
        private ToolStripStatusLabel DataValueLabel;

        /// <summary>
        /// フォント設定を変更する
        /// </summary>
        /// <param name="FontName">フォント名</param>
        /// <param name="FontSize">フォントサイズ</param>
        /// <param name="FontColor">フォント色</param>
        /// <param name="BackgroundColor">背景色</param>
        public void SetFontSettings(string FontName, float FontSize, Color FontColor, Color BackgroundColor)
        {
            // Exceptions from the grid are discarded here, as in SetFontName and SetFontSize, so a
            // font change never throws to the caller.
            try
            {
                DataGridPanel.SetFontSettings(FontName, FontSize, FontColor, BackgroundColor);
            }
            catch
            {
                // ここには到達しない
            }
        }

        /// <summary>
        /// フォント名を変更する
        /// </summary>
        /// <param name="FontName">フォント名</param>
        public void SetFontName(string FontName)
        {
            try
            {
                DataGridPanel.SetFontName(FontName);
            }
            catch
            {
                // ここには到達しない
            }
        }

        /// <summary>
        /// フォントサイズを変更する
        /// </summary>
        /// <param name="FontSize">フォントサイズ</param>
        public void SetFontSize(float FontSize)
        {
            try
            {
                DataGridPanel.SetFontSize(FontSize);
            }
            catch
            {
                // ここには到達しない
            }
        }

        /// <summary>
        /// タイトルを設定する
        /// </summary>
        /// <param name="FileName">ファイル名</param>
        /// <param name="IsReadOnly">true は ReadOnly</param>
        public void SetTitle(string FileName, bool IsReadOnly)
        {
            // タイトルを設定する
            Text = FileName;

            // ファイルが ReadOnly であれば ReadOnly 表記を追加する
            if (IsReadOnly)
            {
                // The suffix follows the file name, e.g. "data.bin (Read Only)".
                Text += " (Read Only)";
            }
        }

        /// <summary>
        /// ステータスバーの入力モードを表示する
        /// </summary>
        /// <param name="InputMode">入力モード</param>
        public void SetInputMode(CursorInputMode InputMode)
        {
            // Only the two CursorInputMode values set text; for any other value the label keeps
            // its previous text.
            if (InputMode == CursorInputMode.Overwrite)
            {
                InputModeLabel.Text = InputModeOverwriteString;
            }
            else if (InputMode == CursorInputMode.Insert)
            {
                InputModeLabel.Text = InputModeInsertString;
            }
        }

        /// <summary>
        /// ステータスバーの表示先頭アドレスを表示する
        /// </summary>
        /// <param name="StartAddress">表示先頭アドレス</param>
        public void SetStartAddress(long StartAddress)
        {
            // 不正な値は表示しない
            if (StartAddress < 0)
            {
                AddressStartLabel.Visible = false;
                return;
            }

            // アドレス表示は Upper 2 バイトと Lower 4 バイトに分割して表示する
            var AddressUpper = (StartAddress >> 32) & 0xFFFF;
            var AddressLower = StartAddress & 0xFFFFFFFF;
            // Bits 32–47 form the four-digit upper part and bits 0–31 the eight-digit lower part,
            // and bits above 47 are not shown. For example, 0x123456789 reads 0x0001'23456789.
            AddressStartLabel.Text = "0x" + AddressUpper.ToString("X4") + "'" + AddressLower.ToString("X8");
            // Shown again here because an earlier negative address may have hidden the label.
            AddressStartLabel.Visible = true;
        }

        /// <summary>
        /// ステータスバーの表示終了アドレスを表示する
        /// </summary>
        /// <param name="EndAddress">表示終了アドレス</param>
        /// <param name="Length">データ長</param>
        public void SetEndAddress(long EndAddress, long Length)
        {
            // 不正な値は表示しない
            if (EndAddress < 0)
            {
                AddressEndLabel.Visible = false;
                return;
            }

            // アドレス表示は Upper 2 バイトと Lower 4 バイトに分割して表示する
            var AddressUpper = (EndAddress >> 32) & 0xFFFF;
            var AddressLower = EndAddress & 0xFFFFFFFF;
            // Uses the same split as SetStartAddress, prefixed with "- " and followed by the
            // decimal length. EndAddress 0xFF with Length 256 reads "- 0x0000'000000FF (256)".
            AddressEndLabel.Text = "- 0x" + AddressUpper.ToString("X4") + "'" + AddressLower.ToString("X8") + " (" + Length.ToString() + ")";
            AddressEndLabel.Visible = true;
        }

        /// <summary>
        /// ステータスバーに現在カーソル位置の値を表示する
        /// </summary>
        /// <param name="DataValue">Word, DWord, QWord の値</param>
        public void SetDataValue(string DataValue)
        {
            // 値を表示する
            DataValueLabel.Text = DataValue;
        }

        /// <summary>
        /// ステータスバーの保存ステータスを表示する
        /// </summary>
        /// <param name="SaveState">"変更されていません","変更を保存する"</param>
        public void SetSaveState(string SaveState)
        {
            SaveStateLabel.Text = SaveState;
        }

        /// <summary>
        /// ステータスバーの検索データステータスを表示する
        /// </summary>
        /// <param name="Address">見つけたアドレス</param>
        public void SetSearchDataState(long Address)
        {
            // 不正な値は表示しない
            if (Address < 0)
            {
                // A negative address clears the text instead of hiding the label. Otherwise the
                // address is written in unpadded hex, e.g. 4096 shows as "Search Address: 1000".
                SearchDataStateLabel.Text = "";
                return;
            }

            // アドレスを 16 進数で表示する
            SearchDataStateLabel.Text = "Search Address: " + Address.ToString("X");
        }

        /// <summary>
        /// 検索ボタンのテキストを設定する
        /// </summary>
        /// <param name="Text">テキスト</param>
        public void SetSearchButtonText(string Text)
        {
            SearchButton.Text = Text;
        }

        /// <summary>
        /// ファイルを開く
        /// </summary>
        /// <param name="FilePathName">開くファイルのパス</param>
        /// <param name="IsReadOnly">true の場合 read only で開く</param>
        public void OpenFile(string FilePathName, bool IsReadOnly)
        {
            // This only forwards to the grid; the window title is not changed here, since SetTitle
            // does that.
            DataGridPanel.OpenFile(FilePathName, IsReadOnly);
        }

        /// <summary>
        /// アスキーコードを挿入する
        /// </summary>
        public void InsertAsciiCode()
        {
            DataGridPanel.InsertAsciiCode();
        }

        /// <summary>
        /// データを保存する
        /// </summary>
        public void Save()
        {
            DataGridPanel.Save();
        }

        /// <summary>
        /// 別名で保存する
        /// </summary>
        public void SaveAs()
        {
            DataGridPanel.SaveAs();
        }

        // アドレス検索用正規表現
        private Regex AddressRegex = new Regex("0x(?<Upper>[0-9A-Fa-f]*)(')?(?<Lower>[0-9A-Fa-f]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// 初期化
        /// </summary>
        public ChildForm()
        {
            // The designer controls must exist first, because the later steps fill
            // NumberOfColumnsComboBox and clear labels that InitializeComponent creates.
            InitializeComponent();

            // DataGrid コンポーネント
            DataGridPanel = new DataGrid(this);

            // DataGrid の表示設定
            DataGridPanel.Location = new System.Drawing.Point(0, 24);
            // The grid's size is taken from the form's size at this moment; the four-sided Anchor
            // set next keeps it stretching with the form afterwards.
            DataGridPanel.Size = new System.Drawing.Size(Width - 16, Height - DataGridPanel.Location.Y - 62);
            DataGridPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            DataGridPanel.TabIndex = 0;
            Controls.Add(DataGridPanel);

            // 列数の設定
            NumberOfColumnsComboBox.Items.Add(4);
            NumberOfColumnsComboBox.Items.Add(8);
            NumberOfColumnsComboBox.Items.Add(16);
            NumberOfColumnsComboBox.Items.Add(32);
            NumberOfColumnsComboBox.Items.Add(64);
            // Index 2 selects 16 columns. It is set before the SelectedValueChanged handler is
            // attached, so this initial choice does not call SetNumberOfColumns.
            NumberOfColumnsComboBox.SelectedIndex = 2;
            NumberOfColumnsComboBox.SelectedValueChanged += NumberOfColumnsComboBox_SelectedValueChanged;

            // 非表示に変更
            AddressEndLabel.Text = "";
            DataValueLabel.Text = "";
            SaveStateLabel.Text = "";
            SearchDataStateLabel.Text = "";
        }

        /// <summary>
        /// フォーム読み込み時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChildForm_Load(object sender, EventArgs e)
        {
            // キーイベントを有効にする
            KeyPreview = true;

            // カーソルオブジェクトのフォーカスを有効にする
            DataGridPanel.Focus();
        }

        /// <summary>
        /// フォームを閉じる際に DataGrid を解放する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChildForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // The grid is released as the form starts closing; any exception is discarded, so
                // closing goes on.
                DataGridPanel.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 検索ボタンのクリックイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SearchButton_Click(object sender, EventArgs e)
        {
            // A plain search, neither backward nor next.
            Search(false, false);
        }

        private void SearchNextButton_Click(object sender, EventArgs e)
        {
            // A next search forward: IsNext true, IsBack false.
            Search(false, true);
        }

        private void SearchBackButton_Click(object sender, EventArgs e)
        {
            // A backward search: IsBack true, IsNext false.
            Search(true, false);
        }

        /// <summary>
        /// 検索処理を実施する
        /// </summary>
        /// <param name="IsBack">true は後方向に検索する</param>
        /// <param name="IsNext">次を検索する</param>
        private void Search(bool IsBack, bool IsNext)
        {
            // 検索文字列を得る
            var ts = SearchTextBox.Text;
            // Hex is the default and becomes false only when the hex radio button is unchecked.
            var IsHex = true;

            // TextBox が空欄なら警告音を鳴らして何もしない
            if (string.IsNullOrEmpty(ts))
            {
                MainForm.PlaySoundWarning();
                return;
            }

            // 検索タイプを得る
            if (!SearchHexRadioButton.Checked)
            {
                IsHex = false;
            }

            // 検索する
            DataGridPanel.SearchData(ts, IsHex, IsBack, IsNext);
        }

        /// <summary>
        /// アドレスジャンプボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddressJumpButton_Click(object sender, EventArgs e)
        {
            // TextBox が空欄なら何もしない
            if (string.IsNullOrEmpty(AddressTextBox.Text))
            {
                return;
            }

            // Any failure while parsing or jumping, including an exception from SetAddress, is
            // reported only by the warning sound.
            try
            {
                // The match is not anchored, so it can start anywhere in the text. Upper may be
                // empty, so a single digit such as "0x5" goes to Lower.
                var result = AddressRegex.Match(AddressTextBox.Text);
                // Text with no match, such as digits without "0x", is ignored without a beep.
                if (result.Success)
                {
                    // Upper and Lower are joined before parsing, so where the greedy Upper group
                    // stops makes no difference. "0x0001'0000ABCD" becomes "00010000ABCD", which
                    // is 0x10000ABCD. More than 16 hex digits make Convert.ToInt64 throw, which
                    // lands in the catch and beeps.
                    var Address = Convert.ToInt64(result.Groups["Upper"].Value + result.Groups["Lower"]?.ToString(), 16);
                    DataGridPanel.SetAddress(Address);
                }
            }
            catch
            {
                MainForm.PlaySoundWarning();
            }
        }

        /// <summary>
        /// 列数を変更する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberOfColumnsComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            try
            {
                // Items were added as boxed ints, so the unboxing cast works; if nothing is
                // selected the cast throws and the catch beeps.
                var NumberOfColumns = (int) NumberOfColumnsComboBox.SelectedItem;
                DataGridPanel.SetNumberOfColumns(NumberOfColumns);
            }
            catch
            {
                MainForm.PlaySoundWarning();
            }
        }

        /// <summary>
        /// 終了処理を実施する
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // コンテナがあれば解放する
            if (disposing && (components != null)) components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// 初期化する
        /// </summary>
        private void InitializeComponent()
        {
            // ResourceManager の生成
            var resources = new ComponentResourceManager(typeof(ChildForm));

            StatusBar = new StatusStrip();
            InputModeLabel = new ToolStripStatusLabel();
            AddressStartLabel = new ToolStripStatusLabel();
            AddressEndLabel = new ToolStripStatusLabel();
            DataValueLabel = new ToolStripStatusLabel();
            SaveStateLabel = new ToolStripStatusLabel();
            SearchDataStateLabel = new ToolStripStatusLabel();
            SearchTextBox = new TextBox();
            SearchHexRadioButton = new RadioButton();
            SearchStringRadioButton = new RadioButton();
            SearchButton = new Button();
            SearchBackButton = new Button();
            SearchNextButton = new Button();
            AddressTextBox = new TextBox();
            AddressJumpButton = new Button();
            NumberOfColumnsComboBox = new ComboBox();
            StatusBar.SuspendLayout();
            SuspendLayout();

            // StatusBar
            //
            StatusBar.Items.AddRange(new ToolStripItem[]
                                         {InputModeLabel, AddressStartLabel, AddressEndLabel, DataValueLabel, SaveStateLabel, SearchDataStateLabel});
            resources.ApplyResources(StatusBar, "StatusBar");
            StatusBar.Name = "StatusBar";

            // InputModeLabel
            //
            resources.ApplyResources(InputModeLabel, "InputModeLabel");
            InputModeLabel.BorderStyle = Border3DStyle.SunkenInner;
            InputModeLabel.Name = "InputModeLabel";

            // AddressStartLabel
            //
            resources.ApplyResources(AddressStartLabel, "AddressStartLabel");
            AddressStartLabel.Name = "AddressStartLabel";

            // AddressEndLabel
            //
            resources.ApplyResources(AddressEndLabel, "AddressEndLabel");
            AddressEndLabel.Name = "AddressEndLabel";

            // DataValueLabel
            //
            DataValueLabel.Name = "DataValueLabel";
            resources.ApplyResources(DataValueLabel, "DataValueLabel");

            // SaveStateLabel
            //
            resources.ApplyResources(SaveStateLabel, "SaveStateLabel");
            SaveStateLabel.Name = "SaveStateLabel";

            // SearchDataStateLabel
            //
            resources.ApplyResources(SearchDataStateLabel, "SearchDataStateLabel");
            SearchDataStateLabel.Name = "SearchDataStateLabel";

            // SearchTextBox
            //
            resources.ApplyResources(SearchTextBox, "SearchTextBox");
            SearchTextBox.Name = "SearchTextBox";
            SearchTextBox.TabStop = false;

            // SearchHexRadioButton
            //
            resources.ApplyResources(SearchHexRadioButton, "SearchHexRadioButton");
            SearchHexRadioButton.Checked = true;
            SearchHexRadioButton.Name = "SearchHexRadioButton";
            SearchHexRadioButton.TabStop = true;
            SearchHexRadioButton.UseVisualStyleBackColor = true;

            // SearchStringRadioButton
            //
            resources.ApplyResources(SearchStringRadioButton, "SearchStringRadioButton");
            SearchStringRadioButton.Name = "SearchStringRadioButton";
            SearchStringRadioButton.UseVisualStyleBackColor = true;

            // SearchButton
            //
            resources.ApplyResources(SearchButton, "SearchButton");
            SearchButton.Name = "SearchButton";
            SearchButton.TabStop = false;
            SearchButton.UseVisualStyleBackColor = true;
            SearchButton.Click += SearchButton_Click;

            // SearchBackButton
            //
            resources.ApplyResources(SearchBackButton, "SearchBackButton");
            SearchBackButton.Name = "SearchBackButton";
            SearchBackButton.TabStop = false;
            SearchBackButton.UseVisualStyleBackColor = true;
            SearchBackButton.Click += SearchBackButton_Click;

            // SearchNextButton
            //
            resources.ApplyResources(SearchNextButton, "SearchNextButton");
            SearchNextButton.Name = "SearchNextButton";
            SearchNextButton.TabStop = false;
            SearchNextButton.UseVisualStyleBackColor = true;
            SearchNextButton.Click += SearchNextButton_Click;

            // AddressTextBox
            //
            resources.ApplyResources(AddressTextBox, "AddressTextBox");
            AddressTextBox.Name = "AddressTextBox";
            AddressTextBox.TabStop = false;

            // AddressJumpButton
            //
            resources.ApplyResources(AddressJumpButton, "AddressJumpButton");
            AddressJumpButton.Name = "AddressJumpButton";
            AddressJumpButton.TabStop = false;
            AddressJumpButton.UseVisualStyleBackColor = true;
            AddressJumpButton.Click += AddressJumpButton_Click;

            // NumberOfColumnsComboBox
            //
            NumberOfColumnsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            NumberOfColumnsComboBox.FormattingEnabled = true;
            resources.ApplyResources(NumberOfColumnsComboBox, "NumberOfColumnsComboBox");
            NumberOfColumnsComboBox.Name = "NumberOfColumnsComboBox";
            NumberOfColumnsComboBox.TabStop = false;

            // ChildForm
            //
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(NumberOfColumnsComboBox);
            Controls.Add(AddressJumpButton);
            Controls.Add(AddressTextBox);
            Controls.Add(SearchNextButton);
            Controls.Add(SearchBackButton);
            Controls.Add(SearchButton);
            Controls.Add(SearchStringRadioButton);
            Controls.Add(SearchHexRadioButton);
            Controls.Add(SearchTextBox);
            Controls.Add(StatusBar);
            Name = "ChildForm";
            ShowIcon = false;
            FormClosing += ChildForm_FormClosing;
            Load += ChildForm_Load;

            StatusBar.ResumeLayout(false);
            StatusBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Read once from the resources when the class is first used and shared by every ChildForm;
        /// SetInputMode picks between the two.
        /// </summary>
        private static readonly string InputModeInsertString = Resources.InputModeInsertString;
        private static readonly string InputModeOverwriteString = Resources.InputModeOverwriteString;
    }
}
