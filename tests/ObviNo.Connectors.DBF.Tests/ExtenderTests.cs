using ObviNo.Connectors.DBF;
using Realisable.Connectors;
using Xunit;

namespace ObviNo.Connectors.DBF.Tests
{
    public class ExtenderTests
    {
        [Fact]
        public void EachExtenderLoadsItsLogo()
        {
            foreach (ICustomMetaExtender extender in new ICustomMetaExtender[] { new PullMetaExtender(), new PullDataExtender(), new PushMetaExtender() })
            {
                using (var logo = extender.ConnectorBitmap)
                {
                    Assert.Equal(64, logo.Width);
                }
            }
        }
    }
}
