namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// One tile image to move from its old place in the pyramid to a new one.
    /// </summary>
    public class MoveTileImageRecord
    {
        public MoveTileImageRecord(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            OldLevel = oldLevel;
            OldColumn = oldColumn;
            OldRow = oldRow;
            NewLevel = newLevel;
            NewColumn = newColumn;
            NewRow = newRow;
        }

        public int OldLevel { get; private set; }
        public int OldColumn { get; private set; }
        public int OldRow { get; private set; }
        public int NewLevel { get; private set; }
        public int NewColumn { get; private set; }
        public int NewRow { get; private set; }
    }
}
