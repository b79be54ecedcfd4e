/*
 * Tests BlockMeshGrading: the simpleGrading strings that blockMesh reads, and the node fractions
 * along an axis that must match them. Both are checked for axes refined between two fractions f1
 * and f2 and for uniformly graded axes.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class BlockMeshGradingTests
{
    [Fact]
    public void RefinedBlockGradingAndItsNodesAgree()
    {
        // Each triple is length fraction, cell fraction and expansion. The first 0.3 of the length
        // gets 0.1875 of the cells graded 0.2, the refined middle 0.3 gets 0.5625 at 1, and the
        // last 0.4 gets 0.25 graded 5. With 16 cells that is 3, 9 and 4 cells.
        const string axis = "( (0.3 0.1875 0.2) (0.3 0.5625 1) (0.4 0.25 5) )";

        var nodes = BlockMeshGrading.AxisNodeFractions(0.3, 0.6, 5, 16);

        Assert.Equal($"simpleGrading ({axis} {axis} {axis})", BlockMeshGrading.BuildAdaptive(0.3, 0.6, 0.3, 0.6, 0.3, 0.6, 5, 5));
        Assert.Equal(17, nodes.Count);
        Assert.Equal(0.3, nodes[3], 9);
        Assert.Equal(0.6, nodes[12], 9);
        // Within the first segment, the last cell divided by the first is 0.2, the grading in the
        // string.
        Assert.Equal(0.2, (nodes[3] - nodes[2]) / nodes[1], 9);
    }

    /// <summary>
    /// A zero-width region at 0.5 is widened to 0.46 to 0.54. An end segment only 0.02 long is
    /// merged into the refined one, leaving two segments.
    /// </summary>
    [Theory]
    [InlineData(0.5, 0.5, "( (0.46 0.3966 0.2) (0.08 0.2069 1) (0.46 0.3966 5) )")]
    [InlineData(0.02, 0.6, "( (0.6 0.8182 1) (0.4 0.1818 5) )")]
    public void NarrowRegionIsWidenedAndShortEndsMerged(double f1, double f2, string expected)
    {
        Assert.Equal(expected, BlockMeshGrading.RefinementBiasedAxis(f1, f2));
    }

    [Theory]
    [InlineData(0.05, 0.1, 6, 10)]
    [InlineData(0.3, 0.6, 5, 2)]
    [InlineData(0.3, 0.6, 5, 14)]
    public void RefinedAxisHasOneNodeMoreThanCells(double f1, double f2, double expansion, int cells)
    {
        var nodes = BlockMeshGrading.AxisNodeFractions(f1, f2, expansion, cells);

        Assert.Equal(cells + 1, nodes.Count);
        Assert.Equal((0.0, 1.0), (nodes[0], nodes[^1]));
        // Nodes must rise from 0 to 1 even when there are fewer cells than usual, such as 2 cells
        // for three segments.
        Assert.Equal(nodes.Order(), nodes);
    }

    [Fact]
    public void UniformAxisHasOneNodeMoreThanCells()
    {
        var nodes = BlockMeshGrading.UniformAxisNodeFractions(3, 5);

        Assert.Equal(6, nodes.Count);
        Assert.Equal(1.0, nodes[^1]);
        // With grading 3 over 5 cells, the last cell is three times the first.
        Assert.Equal(3, (nodes[5] - nodes[4]) / nodes[1], 9);
    }

    [Theory]
    [InlineData(100, 1, 4, 46)]
    [InlineData(100, 1, 1, 100)]
    [InlineData(0, 1, 4, 1)]
    public void DivisionsKeepTheSmallestCellAboveTheHint(double length, double firstCell, double grading, int expected)
    {
        // 100 m with a 1 m first cell and grading 4 needs 46 cells, grading 1 gives 100 equal
        // cells, and zero length still yields one cell.
        Assert.Equal(expected, BlockMeshGrading.GeometricDivisions(length, firstCell, grading));
    }

    [Fact]
    public void UnrefinedGradingAndFractionsAreBounded()
    {
        Assert.Equal("simpleGrading (1 2.5 0.01)", BlockMeshGrading.BuildUniform(1, 2.5, 0.01));
        // A ratio of 0 comes out as 0.01.
        Assert.Equal("0.01", BlockMeshGrading.SingleRatioAxis(0));
        Assert.Equal((0.5, 1.0), (BlockMeshGrading.Fraction(5, 2, 2), BlockMeshGrading.Fraction(5, 0, 4)));
    }
}
