/*
 * Draws one address-column cell as text centred without padding over its filled background. It
 * gives Cell a zero X offset and one column, so Next wraps whenever (X - 0) / Width + 1 equals 1:
 * a cell starting at X 0 moves straight down one Height per call.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Miyabi
{
    /// <summary>
    /// Address セルクラス
    /// </summary>
    internal class AddressCell : Cell
    {
        public override CellType Type => CellType.Address;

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
        public AddressCell(int X, int Y, int Width, int Height) : base(X, Y, Width, Height, 0, 1)
        {
        }

        /// <summary>
        /// Passes true so the cell rectangle is filled with the background colour first, covering
        /// whatever was painted there before.
        /// </summary>
        public void Draw(Graphics _Graphics, string Data)
        {
            Draw(_Graphics, Data, CellTextFormatFlags, true);
        }
    }
}
