namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// A tile waiting in the breadth-first walk that collects the moves of an inflate.
    /// </summary>
    internal class TilesQueueRecord
    {
        public TilesQueueRecord(PyramidTile tile, int numLevels, int toRight, int toBottom)
        {
            Tile = tile;
            NumLevels = numLevels;
            ToRight = toRight;
            ToBottom = toBottom;
        }

        public PyramidTile Tile { get; private set; }
        public int NumLevels { get; private set; }
        public int ToRight { get; private set; }
        public int ToBottom { get; private set; }
    }
}
