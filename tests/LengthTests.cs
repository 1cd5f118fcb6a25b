using Rendario.Types;
using Xunit;

namespace Rendario.Applications.Common.Pyramid.Tests
{
    public class LengthTests
    {
        [Fact]
        public void MicrometersGoToMetersAndBack()
        {
            Length width = new Length(1500, LinearUnit.Micrometers);

            // The definition file keeps RawValue as meters; the viewer page takes micrometers.
            Assert.Equal(0.0015, width.RawValue, 12);
            Assert.Equal(1500, new Length(width.RawValue, LinearUnit.Meters).GetValue(LinearUnit.Micrometers), 9);
        }
    }
}
