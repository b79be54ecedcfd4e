/*
 * Checks the three outcomes of rewriting a case's stop setting: Missing before system/controlDict
 * exists, Patched on the first call, and AlreadyWriteNow on the next call on the same file.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public sealed class GracefulStopTests : TempFolder
{
    [Fact]
    public void StopAtIsRewrittenToWriteNowOnce()
    {
        Assert.Equal(GracefulStop.Outcome.Missing, GracefulStop.PatchStopAtWriteNow(_dir));

        var controlDict = Path.Combine(_dir, "system", "controlDict");
        Directory.CreateDirectory(Path.GetDirectoryName(controlDict)!);
        File.WriteAllText(controlDict, "startFrom latestTime;\nstopAt  endTime;\nendTime 500;\n");

        Assert.Equal(GracefulStop.Outcome.Patched, GracefulStop.PatchStopAtWriteNow(_dir));
        // Only the stopAt line changes: its value becomes writeNow, padded out to column 16, and
        // the startFrom and endTime lines stay byte for byte.
        Assert.Equal("startFrom latestTime;\nstopAt          writeNow;\nendTime 500;\n", File.ReadAllText(controlDict));
        Assert.Equal(GracefulStop.Outcome.AlreadyWriteNow, GracefulStop.PatchStopAtWriteNow(_dir));
    }
}
