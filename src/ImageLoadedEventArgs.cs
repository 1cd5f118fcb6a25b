/*
 * Carries the image of a finished queued tile load, with that tile's level, column and row.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.Common.Pyramid
{
    public class ImageLoadedEventArgs : EventArgs
    {
        public Image Image { get; set; }
        public int Level { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
