/*
 * Draws one character-column cell, either from a byte shown as one character or from a ready
 * string, centred without padding over a filled background. Its offset and column count drive
 * Cell.Next: with WidthOffset 100, Width 10 and 16 columns, X 250 gives (250 - 100) / 10 + 1 = 16,
 * so the cell wraps to X 100 on the next row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miyabi
{
    /// <summary>
    /// Char セルクラス
    /// </summary>
    internal class CharCell : Cell
    {
        public override CellType Type => CellType.Char;

        // テキストフォーマット
        private const TextFormatFlags CellTextFormatFlags = 0
                                                     | TextFormatFlags.HorizontalCenter
                                                     | TextFormatFlags.VerticalCenter
                                                     | TextFormatFlags.NoPadding
                                                     ;

        /// <summary>
        /// 初期化
        /// 初期化逆と位置情報を入れて初期化する
        /// </summary>
        /// <param name="X">の左上座標 X</param>
        /// <param name="Y">セルの左上座標 Y</param>
        /// <param name="Width">セルの幅</param>
        /// <param name="Height">セルの高さ</param>
        /// <param name="WidthOffset">X 座標オフセット</param>
        /// <param name="NumberOfColumns">列数</param>
        public CharCell(int X, int Y, int Width, int Height, int WidthOffset, int NumberOfColumns) : base(X, Y, Width, Height, WidthOffset, NumberOfColumns)
        {
        }

        /// <summary>
        /// Bytes 0x00–0x1F and 0x7F–0xFF all show as '.', so only printable ASCII is drawn as
        /// itself.
        /// </summary>
        public void Draw(Graphics _Graphics, byte Data)
        {
            try
            {
                // 改行とヌルキャラクタは表示できないので . で表示する
                if (Data <= 0x1F || 0x7F <= Data)
                {
                    Data = 0x2E;    // 0x2E => "."
                }

                // バイトデータを文字に変換して描画する
                var DataArray = new byte[] {Data, 0};
                // On a little-endian machine the pair {Data, 0} reads back as the char whose code
                // is Data, e.g. 0x41 gives 'A'.
                Draw(_Graphics, BitConverter.ToChar(DataArray, 0).ToString(), CellTextFormatFlags, true);
            }
            catch
            {
                // ここには到達しない
            }
        }

        public void Draw(Graphics _Graphics, string Data)
        {
            try
            {
                Draw(_Graphics, Data, CellTextFormatFlags, true);
            }
            catch
            {
                // ここには到達しない
            }
        }
    }
}
