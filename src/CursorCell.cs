/*
 * Draws the text cursor as a solid bar two units wide and as tall as given. It uses a colour
 * passed to each Draw call rather than the cell's own colours, and draws no text.
 */
using System;
using System.Drawing;

namespace Miyabi
{
    /// <summary>
    /// カーソルの入力モード
    /// </summary>
    public enum CursorInputMode
    {
        /// <summary>
        /// ChildForm.SetInputMode shows each mode as its own status-bar text.
        /// </summary>
        Overwrite,
        Insert
    }

    /// <summary>
    /// カーソルセルクラス
    /// </summary>
    internal class CursorCell : Cell
    {
        public override CellType Type => CellType.Cursor;

        // カーソルの幅
        private const int CursorWidth = 2;

        /// <summary>
        /// 初期化
        /// 初期化逆と位置情報を入れて初期化する
        /// </summary>
        /// <param name="X">セルの左上座標 X</param>
        /// <param name="Y">セルの左上座標 Y</param>
        /// <param name="Height">カーソルの高さ</param>
        public CursorCell(int X, int Y, int Height) : base(X, Y, CursorWidth, Height, 0, 0)
        {
        }

        public void Draw(Graphics _Graphics, Color _Color)
        {
            try
            {
                // 座標、幅情報から矩形を作る
                var _Rectangle = GetRectangle();

                // カーソルを描画する
                using (var _SolidBrush = new SolidBrush(_Color))
                {
                    // The fill covers the whole GetRectangle area; the catch discards exceptions,
                    // so a failed paint just leaves the cursor undrawn.
                    _Graphics.FillRectangle(_SolidBrush, _Rectangle);
                }
            }
            catch
            {
                // ここには到達しない
            }
        }
    }
}
