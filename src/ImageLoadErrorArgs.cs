/*
 * Carries the exception a queued tile load raised, with that tile's position.
 */
using System;

namespace Rendario.Applications.Common.Pyramid
{
    public class ImageLoadErrorArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public int Level { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
