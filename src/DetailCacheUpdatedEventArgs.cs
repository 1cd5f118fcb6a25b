/*
 * Event data naming a pyramid level and an image rectangle.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.Common.Pyramid
{
    public class DetailCacheUpdatedEventArgs : EventArgs
    {
        public int Level { get; set; }
        public Rectangle ImageRectangle { get; set; }
    }
}
