/*
 * Checks the four-word random name format and the per-document session name state. Adopt keeps the
 * first non-blank trimmed name until Forget. Shared returns that name, or mints a random one and
 * keeps it. AdoptExclusive and ClaimExclusive give the name to the first owner only and hand later
 * owners a random name.
 */
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class NameTests
{
    const string RandomPattern = "^[a-z]+-[a-z]+-[a-z]+-[a-z]+$";

    [Fact]
    public void RandomNameHasFourLowercaseWords() => Assert.Matches(RandomPattern, RandomName.Generate());

    [Fact]
    public void FirstAdoptedNameStaysUntilForgotten()
    {
        // The name state is keyed by document Guid, so a fresh Guid keeps this test apart from the
        // others.
        var doc = Guid.NewGuid();
        // A blank name is ignored and leaves nothing adopted. A real name is trimmed before it is
        // stored.
        Assert.Null(SessionName.Adopt(doc, "  "));
        Assert.Equal("My Run", SessionName.Adopt(doc, "  My Run "));
        Assert.Equal("My Run", SessionName.Adopt(doc, "Other"));
        Assert.Equal("My Run", SessionName.Shared(doc));

        SessionName.Forget(doc);
        Assert.Null(SessionName.Adopt(doc, null));
        var minted = SessionName.Shared(doc);
        Assert.Matches(RandomPattern, minted);
        Assert.Equal(minted, SessionName.Shared(doc));
    }

    [Fact]
    public void OnlyTheFirstOwnerClaimsTheSessionName()
    {
        Guid doc = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
        // An empty name offered exclusively records nothing either.
        SessionName.AdoptExclusive(doc, first, "");
        Assert.Null(SessionName.Adopt(doc, null));

        SessionName.AdoptExclusive(doc, first, "Tower");
        SessionName.AdoptExclusive(doc, second, "Other");
        Assert.Equal("Tower", SessionName.ClaimExclusive(doc, first));
        Assert.Equal("Tower", SessionName.ClaimExclusive(doc, first));
        // The second owner never gets "Tower", even though it offered a name of its own.
        Assert.Matches(RandomPattern, SessionName.ClaimExclusive(doc, second));

        SessionName.Forget(doc);
        // Once the name is forgotten, the second owner's claim returns the freshly minted shared
        // name.
        Assert.Equal(SessionName.Shared(doc), SessionName.ClaimExclusive(doc, second));
    }
}
