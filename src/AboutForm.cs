using System.ComponentModel;
using System.Windows.Forms;
using Miyabi.Properties;

namespace Miyabi
{
    /// <summary>
    /// Fixed-size dialog without minimize, maximize, icon or taskbar entry. AutoScaleMode None
    /// keeps the resource layout at its stored pixel sizes.
    /// </summary>
    public class AboutForm : Form
    {
        // コンテナ
        private IContainer components = null;

        // ラベル
        private Label TitleLabel;
        private Label CopyrightLabel;

        // テキストボックス
        private TextBox DescriptionTextBox;

        /// <summary>
        /// 初期化
        /// </summary>
        public AboutForm()
        {
            // Every control and its text come from the form's resources through
            // InitializeComponent.
            InitializeComponent();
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
        /// Designer で使用するメソッド
        /// </summary>
        private void InitializeComponent()
        {
            // ResourceManager の生成
            var resources = new ComponentResourceManager(typeof(AboutForm));

            TitleLabel = new Label();
            CopyrightLabel = new Label();
            DescriptionTextBox = new TextBox();
            SuspendLayout();

            // TitleLabel
            //
            resources.ApplyResources(TitleLabel, "TitleLabel");
            TitleLabel.Name = "TitleLabel";

            // CopyrightLabel
            //
            resources.ApplyResources(CopyrightLabel, "CopyrightLabel");
            CopyrightLabel.Name = "CopyrightLabel";

            // DescriptionTextBox
            //
            resources.ApplyResources(DescriptionTextBox, "DescriptionTextBox");
            DescriptionTextBox.Name = "DescriptionTextBox";
            DescriptionTextBox.ReadOnly = true;
            DescriptionTextBox.TabStop = false;

            // AboutForm
            //
            AutoScaleMode = AutoScaleMode.None;
            resources.ApplyResources(this, "$this");
            Controls.Add(DescriptionTextBox);
            Controls.Add(CopyrightLabel);
            Controls.Add(TitleLabel);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            ShowIcon = false;
            ShowInTaskbar = false;

            ResumeLayout(false);
            PerformLayout();
        }
    }
}
