/*
 * Holds the per-user font name, pixel size, text color and background color, each falling back to
 * the default declared on its property. Default is one synchronized shared instance, read by the
 * data grid when it is created and written by the font menu.
 */
using System.Configuration;

namespace Miyabi.Properties
{
    /// <summary>
    /// ユーザー設定
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        // フォント名
        [UserScopedSetting]
        [DefaultSettingValue("Courier New")]
        public string FontName
        {
            // Each value is read by its setting name through the base indexer and cast to the
            // property's type.
            get { return (string)this["FontName"]; }
            set { this["FontName"] = value; }
        }

        // フォントサイズ (ピクセル)
        [UserScopedSetting]
        [DefaultSettingValue("16")]
        public float FontSize
        {
            get { return (float)this["FontSize"]; }
            set { this["FontSize"] = value; }
        }

        // フォント色
        [UserScopedSetting]
        [DefaultSettingValue("Black")]
        public Color FontColor
        {
            get { return (Color)this["FontColor"]; }
            set { this["FontColor"] = value; }
        }

        // 背景色
        [UserScopedSetting]
        [DefaultSettingValue("White")]
        public Color BackgroundColor
        {
            get { return (Color)this["BackgroundColor"]; }
            set { this["BackgroundColor"] = value; }
        }
    }
}
