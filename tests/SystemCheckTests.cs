/*
 * Runs the system check against a temporary root that holds only a player.ini with a 123 x 45
 * display and no client. It checks the reported lines by position: missing client first, display
 * size third, offline fourth, server list last.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IxlaVan.Tests
{
    public class SystemCheckTests
    {
        [Fact]
        public void ReportsAMissingClientAndADisplayFix()
        {
            using (new TempRoot())
            {
                Temp.Write(Path.Combine(Paths.Root, "Profiles", "player.ini"), "[display]\r\nScreenWidth=123\r\nScreenHeight=45\r\n");
                List<string> lines = new List<string>();
                // lines.Add receives each reported line in order, which lets the assertions index
                // lines by position.
                SystemCheckForm.Run(new LauncherConfig { ServerHost = "127.0.0.3" }, lines.Add);
                Assert.Contains("is not in " + Paths.Root, lines[0]);
                Assert.Contains("123 x 45", lines[2]);
                Assert.Contains("offline", lines[3]);
                Assert.StartsWith("Server list: not available", lines[lines.Count - 1]);
            }
        }
    }
}
