/*
 * Checks that a number built under a German culture, where 2.5 would format as "2,5", is still
 * written as "2.5" for boundaryField.front.Uref. The finally block restores the culture
 * afterwards.
 */
using System.Globalization;
using MetaFOAM;
using Xunit;

namespace GalreDor.Tests.MetaFOAM;

public class EntryTests
{
    [Fact]
    public void NumbersAreWrittenWithAPointUnderACommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var setting = UmfAblSetting.Build(2.5, 10, 3, 4, 0, 0.1);

            Assert.Equal("2.5", setting.Entries.First(e => e.Key.ToString() == "boundaryField.front.Uref").Value);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
