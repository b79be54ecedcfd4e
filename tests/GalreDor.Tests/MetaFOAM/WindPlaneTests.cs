using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class WindPlaneTests
{
    [Fact]
    public void FlowAlongDiagonalGivesUnitFrame()
    {
        var frame = WindPlane.FromWindDirection(new Vec3(1, 1, 0));
        Assert.Equal(0.7071, frame.XAxis.X, 4);
        Assert.Equal(-0.7071, frame.XAxis.Y, 4);
        Assert.Equal(1, frame.ZAxis.Z, 9);
    }
}
