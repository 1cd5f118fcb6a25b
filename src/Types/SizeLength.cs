/*
 * A width and a height, each a Length in its own unit.
 */
namespace Rendario.Types
{
    public class SizeLength
    {
        public Length Width { get; set; }

        public Length Height { get; set; }
    }
}
