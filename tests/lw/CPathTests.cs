using garretec.cloud.io;
using Xunit;

namespace fpa.tests.lw
{
    public class CPathTests
    {
        [Fact]
        public void CloudPathsKeepTheirForm()
        {
            Assert.True(CPath.IsCloud("S3://bucket/folder"));
            Assert.False(CPath.IsCloud("/packages/app"));
            Assert.Equal("s3://bucket/folder/app.vhdx", CPath.Combine("s3://bucket/folder/", "app.vhdx"));
            Assert.Equal("app.vhdx", CPath.GetFileName("s3://bucket/folder/app.vhdx"));
            Assert.Equal("app.vhdx", CPath.GetFileName(@"\\server\share\app.vhdx"));
        }
    }
}
