using System.Windows.Forms;

// The control the card is painted into: a PictureBox with double buffering on, so each
// frame appears without flicker.
internal sealed class BufferedPicture : PictureBox {
    public BufferedPicture() {
        DoubleBuffered = true;
    }
}
