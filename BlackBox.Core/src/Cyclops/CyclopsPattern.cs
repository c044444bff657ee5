using System.Drawing;

namespace BlackBox.Core.Cyclops
{
    /// <summary>
    /// The dot pattern the panel paints for the Cyclops camera: one black dot every pixelPitch pixels, across and
    /// down, on white; pattern dot (column, row) lies at pixel (column * pixelPitch, row * pixelPitch).
    /// </summary>
    public class CyclopsPattern
    {
        public CyclopsPattern(byte pixelPitch)
        {
            using (Bitmap tile = new Bitmap(pixelPitch, pixelPitch))
            {
                using (Graphics g = Graphics.FromImage(tile))
                {
                    g.Clear(Color.White);
                }
                tile.SetPixel(0, 0, Color.Black);
                CyclopsBrush = new TextureBrush(tile);
            }
        }

        public TextureBrush CyclopsBrush { get; private set; }
    }
}
