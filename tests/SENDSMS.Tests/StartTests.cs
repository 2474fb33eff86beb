/*
 * Checks that loading frmMain alone reads LOGINSQL.BSC into the fixture's connection string, opens
 * the shared phone connection and labels it CONNECTED.
 */
using System.Windows.Forms;
using Xunit;

namespace SENDSMS.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartConnectsDatabaseAndPhone()
        {
            using (frmMain form = Fixture.Start())
            {
                Assert.Equal(Fixture.ConnectionString, Fixture.Field(form, "strKetnoi"));
                Assert.True(CommSetting.comm.IsOpen());
                Assert.Equal("CONNECTED", ((Label)Fixture.Field(form, "lbl_phone_status")).Text);
            }
        }
    }
}
