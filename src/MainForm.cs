/*
 * Top-level MDI window that opens each chosen file in its own child window and forwards save,
 * save-as, ASCII insertion and font changes to the active child or to all children. Font choices
 * are converted from points to pixels, stored in the user settings, and then applied to every open
 * child window.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Windows.Forms;
using Miyabi.Properties;

namespace Miyabi
{
    /// <summary>
    /// メインウィンドウ (MDI 親)
    /// </summary>
    public class MainForm : Form
    {
        // コンテナ
        private IContainer components = null;

        // メニュー
        private MenuStrip MainMenu;
        private ToolStripMenuItem FileMenuItem;
        private ToolStripMenuItem OpenMenuItem;
        private ToolStripMenuItem SaveMenuItem;
        private ToolStripMenuItem SaveAsMenuItem;
        private ToolStripMenuItem ExitMenuItem;
        private ToolStripMenuItem EditMenuItem;
        private ToolStripMenuItem InsertAsciiCodeMenuItem;
        private ToolStripMenuItem ViewMenuItem;
        private ToolStripMenuItem FontMenuItem;
        private ToolStripMenuItem HelpMenuItem;
        private ToolStripMenuItem AboutMenuItem;

        /// <summary>
        /// 警告音を鳴らす
        /// </summary>
        public static void PlaySoundWarning()
        {
            // Used by this form and the data grid as the one warning signal for refused or failed
            // actions.
            SystemSounds.Exclamation.Play();
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// アクティブな子ウィンドウ
        /// </summary>
        private ChildForm ActiveChildForm => ActiveMdiChild as ChildForm;

        /// <summary>
        /// ファイルを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenMenuItem_Click(object sender, EventArgs e)
        {
            // Several files can be chosen at once, and the read-only checkbox applies to all of
            // them.
            using (var _OpenFileDialog = new OpenFileDialog { Multiselect = true, ShowReadOnly = true })
            {
                if (_OpenFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                foreach (var FilePathName in _OpenFileDialog.FileNames)
                {
                    // Each file gets its own child window, attached to this MDI parent before the
                    // file is opened.
                    var _ChildForm = new ChildForm { MdiParent = this };
                    try
                    {
                        _ChildForm.OpenFile(FilePathName, _OpenFileDialog.ReadOnlyChecked);
                        _ChildForm.Show();
                    }
                    catch
                    {
                        // 開けないファイルは空のウィンドウを残さない
                        _ChildForm.Dispose();
                        // A file that fails to open only sounds a warning; the remaining selected
                        // files are still opened.
                        PlaySoundWarning();
                    }
                }
            }
        }

        private void SaveMenuItem_Click(object sender, EventArgs e)
        {
            // When no ChildForm is active, the menu command does nothing.
            ActiveChildForm?.Save();
        }

        private void SaveAsMenuItem_Click(object sender, EventArgs e)
        {
            ActiveChildForm?.SaveAs();
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InsertAsciiCodeMenuItem_Click(object sender, EventArgs e)
        {
            ActiveChildForm?.InsertAsciiCode();
        }

        /// <summary>
        /// フォントを設定し、すべての子ウィンドウに反映する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FontMenuItem_Click(object sender, EventArgs e)
        {
            var _Settings = Settings.Default;
            using (var _FontDialog = new FontDialog { ShowColor = true, Color = _Settings.FontColor })
            using (var _Graphics = CreateGraphics())
            {
                // 設定のサイズはピクセル、ダイアログのサイズはポイント
                _FontDialog.Font = new Font(_Settings.FontName, _Settings.FontSize, GraphicsUnit.Pixel);
                // Cancelling leaves the settings and the windows unchanged.
                if (_FontDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Mono は読んだだけの設定を空で保存するので、すべて代入してから保存する
                _Settings.FontName = _FontDialog.Font.Name;
                // The dialog's point size is converted back to pixels using the vertical DPI; for
                // example, 12 points at 96 DPI become 16 pixels.
                _Settings.FontSize = _FontDialog.Font.SizeInPoints * _Graphics.DpiY / 72;
                _Settings.FontColor = _FontDialog.Color;
                _Settings.BackgroundColor = _Settings.BackgroundColor;
                _Settings.Save();
            }

            // Settings go to every open child window, not just the active one.
            foreach (var _ChildForm in MdiChildren.OfType<ChildForm>())
            {
                _ChildForm.SetFontSettings(_Settings.FontName, _Settings.FontSize, _Settings.FontColor, _Settings.BackgroundColor);
            }
        }

        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
            // Shown modally with this window as owner.
            new AboutForm().ShowDialog(this);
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
            var resources = new ComponentResourceManager(typeof(MainForm));

            MainMenu = new MenuStrip();
            FileMenuItem = new ToolStripMenuItem();
            OpenMenuItem = new ToolStripMenuItem();
            SaveMenuItem = new ToolStripMenuItem();
            SaveAsMenuItem = new ToolStripMenuItem();
            ExitMenuItem = new ToolStripMenuItem();
            EditMenuItem = new ToolStripMenuItem();
            InsertAsciiCodeMenuItem = new ToolStripMenuItem();
            ViewMenuItem = new ToolStripMenuItem();
            FontMenuItem = new ToolStripMenuItem();
            HelpMenuItem = new ToolStripMenuItem();
            AboutMenuItem = new ToolStripMenuItem();
            MainMenu.SuspendLayout();
            SuspendLayout();

            // MainMenu
            //
            MainMenu.Items.AddRange(new ToolStripItem[] {FileMenuItem, EditMenuItem, ViewMenuItem, HelpMenuItem});
            resources.ApplyResources(MainMenu, "MainMenu");
            MainMenu.Name = "MainMenu";

            // FileMenuItem
            //
            FileMenuItem.DropDownItems.AddRange(new ToolStripItem[] {OpenMenuItem, SaveMenuItem, SaveAsMenuItem, ExitMenuItem});
            resources.ApplyResources(FileMenuItem, "FileMenuItem");
            FileMenuItem.Name = "FileMenuItem";

            // OpenMenuItem
            //
            resources.ApplyResources(OpenMenuItem, "OpenMenuItem");
            OpenMenuItem.Name = "OpenMenuItem";
            OpenMenuItem.ShortcutKeys = Keys.Control | Keys.O;
            OpenMenuItem.Click += OpenMenuItem_Click;

            // SaveMenuItem
            //
            resources.ApplyResources(SaveMenuItem, "SaveMenuItem");
            SaveMenuItem.Name = "SaveMenuItem";
            SaveMenuItem.ShortcutKeys = Keys.Control | Keys.S;
            SaveMenuItem.Click += SaveMenuItem_Click;

            // SaveAsMenuItem
            //
            resources.ApplyResources(SaveAsMenuItem, "SaveAsMenuItem");
            SaveAsMenuItem.Name = "SaveAsMenuItem";
            SaveAsMenuItem.Click += SaveAsMenuItem_Click;

            // ExitMenuItem
            //
            resources.ApplyResources(ExitMenuItem, "ExitMenuItem");
            ExitMenuItem.Name = "ExitMenuItem";
            ExitMenuItem.Click += ExitMenuItem_Click;

            // EditMenuItem
            //
            EditMenuItem.DropDownItems.AddRange(new ToolStripItem[] {InsertAsciiCodeMenuItem});
            resources.ApplyResources(EditMenuItem, "EditMenuItem");
            EditMenuItem.Name = "EditMenuItem";

            // InsertAsciiCodeMenuItem
            //
            resources.ApplyResources(InsertAsciiCodeMenuItem, "InsertAsciiCodeMenuItem");
            InsertAsciiCodeMenuItem.Name = "InsertAsciiCodeMenuItem";
            InsertAsciiCodeMenuItem.Click += InsertAsciiCodeMenuItem_Click;

            // ViewMenuItem
            //
            ViewMenuItem.DropDownItems.AddRange(new ToolStripItem[] {FontMenuItem});
            resources.ApplyResources(ViewMenuItem, "ViewMenuItem");
            ViewMenuItem.Name = "ViewMenuItem";

            // FontMenuItem
            //
            resources.ApplyResources(FontMenuItem, "FontMenuItem");
            FontMenuItem.Name = "FontMenuItem";
            FontMenuItem.Click += FontMenuItem_Click;

            // HelpMenuItem
            //
            HelpMenuItem.DropDownItems.AddRange(new ToolStripItem[] {AboutMenuItem});
            resources.ApplyResources(HelpMenuItem, "HelpMenuItem");
            HelpMenuItem.Name = "HelpMenuItem";

            // AboutMenuItem
            //
            resources.ApplyResources(AboutMenuItem, "AboutMenuItem");
            AboutMenuItem.Name = "AboutMenuItem";
            AboutMenuItem.Click += AboutMenuItem_Click;

            // MainForm
            //
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(MainMenu);
            IsMdiContainer = true;
            MainMenuStrip = MainMenu;
            Name = "MainForm";

            MainMenu.ResumeLayout(false);
            MainMenu.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
