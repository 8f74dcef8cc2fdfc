using System;
using System.Drawing;
using System.Windows.Forms;
using Miyabi.Properties;


namespace Miyabi
{
    /// <summary>
    /// セルの種類
    /// </summary>
    internal enum CellType
    {
        Address,
        Char,
        Cursor
    }

    /// <summary>
    /// Cell の基底クラス
    /// </summary>
    internal abstract class Cell
    {
        // デフォルト列数
        private const int DefaultNumberOfColumns = 1;

        // 種類
        public abstract CellType Type { get; }

        // 座標 X
        public int X { get; set; }

        // 座標 Y
        public int Y { get; set; }

        // 幅
        public int Width { get; set; }

        // 高さ
        public int Height { get; set; }

        // 座標
        public Point Location { get; private set; }

        // 列数
        public int NumberOfColumns { get; set; } = DefaultNumberOfColumns;

        // X 座標オフセット
        public int WidthOffset { get; set; }

        // フォント
        public Font Font { get; set; }

        // フォント色
        public Color FontColor { get; set; }

        // 背景色
        public Color BackgroundColor { get; set; }

        /// <summary>
        /// 初期化
        /// 座標情報と幅情報を入れて初期化する
        /// </summary>
        /// <param name="X">セルの左上座標 X</param>
        /// <param name="Y">セルの左上座標 Y</param>
        /// <param name="Width">セルの幅</param>
        /// <param name="Height">セルの高さ</param>
        /// <param name="WidthOffset">X 座標オフセット</param>
        /// <param name="NumberOfColumns">列数</param>
        public Cell(int X, int Y, int Width, int Height, int WidthOffset, int NumberOfColumns)
        {
            // X and Y change as Next walks the grid, but Location keeps the starting point.
            this.X = X;
            this.Y = Y;
            this.Width = Width;
            this.Height = Height;
            this.WidthOffset = WidthOffset;
            this.NumberOfColumns = NumberOfColumns;
            Location = new Point(X, Y);
            // The size is taken in pixels, so cell text does not scale with the screen DPI.
            Font = new Font(Settings.Default.FontName, Settings.Default.FontSize, FontStyle.Regular, GraphicsUnit.Pixel);
            FontColor = Settings.Default.FontColor;
            BackgroundColor = Settings.Default.BackgroundColor;
        }

        /// <summary>
        /// 座標情報と幅情報から矩形を得る
        /// </summary>
        /// <returns>Rectangle</returns>
        public Rectangle GetRectangle()
        {
            // The rectangle follows the current X and Y, not Location.
            return new Rectangle(X, Y, Width, Height);
        }

        /// <summary>
        /// セルを描画する
        /// </summary>
        /// <param name="_Graphics">Graphics</param>
        /// <param name="Data">セルデータ</param>
        /// <param name="_TextFormatFlags">テキストフォーマット</param>
        /// <param name="IsFillRectangle">true であれば矩形を塗りつぶす</param>
        public void Draw(Graphics _Graphics, string Data, TextFormatFlags _TextFormatFlags, bool IsFillRectangle)
        {
            // Any drawing exception is swallowed, so a failed cell is left blank without an error.
            try
            {
                // 座標、幅情報から矩形を作る
                Rectangle _Rectangle = GetRectangle();

                // 矩形を描画する
                Draw(_Graphics, Data, _Rectangle, _TextFormatFlags, IsFillRectangle);
            }
            catch
            {
                // ここには到達しない
            }
        }

        /// <summary>
        /// セルを描画する
        /// </summary>
        /// <param name="_Graphics">Graphics</param>
        /// <param name="Data">セルデータ</param>
        /// <param name="_Rectangle">矩形情報</param>
        /// <param name="_TextFormatFlags">テキストフォーマット</param>
        /// <param name="IsFillRectangle">true であれば矩形を塗りつぶす</param>
        public void Draw(Graphics _Graphics, string Data, Rectangle _Rectangle, TextFormatFlags _TextFormatFlags, bool IsFillRectangle)
        {
            try
            {
                // 必要に応じて矩形を塗りつぶす
                if (IsFillRectangle)
                {
                    // The fill comes before the text because DrawText paints only the glyph area.
                    using (var _SolidBrush = new SolidBrush(BackgroundColor))
                    {
                        _Graphics.FillRectangle(_SolidBrush, _Rectangle);
                    }
                }

                // セルを描画する
                TextRenderer.DrawText(_Graphics, Data, Font, _Rectangle, FontColor, BackgroundColor, _TextFormatFlags);
            }
            catch
            {
                // ここには到達しない
            }
        }

        /// <summary>
        /// X, Y を次のセル位置に更新する
        /// </summary>
        public void Next()
        {
            // 次のセルの位置に更新
            var cnt = (X - WidthOffset) / Width + 1;
            // Width and NumberOfColumns must be nonzero or the division above throws. cnt is the
            // 1-based column index of the current cell.
            var NextX = X + Width;
            var NextY = Y;
            // It wraps only when cnt equals the column count exactly. Example: WidthOffset 100,
            // Width 20, 16 columns, X 400 gives cnt 16, so X returns to 100 and Y moves down by
            // Height.
            if ((cnt / NumberOfColumns) == 1)
            {
                NextX = WidthOffset;
                NextY = Y + Height;
            }

            // X and Y are written together so a row wrap updates both at once.
            X = NextX;
            Y = NextY;
        }
    }
}
