/*
 * Runs the program in snapshot mode and checks that it writes an image of the window sized 980 by
 * 620 pixels.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace IxlaVan.Tests
{
    public class StartTests
    {
        [Fact]
        public void SnapshotStartDrawsTheWindowToAPng()
        {
            string file = Path.Combine(Temp.Dir(), "out.png");
            Program.Main(new[] { "--snapshot", file });
            using (Image img = Image.FromFile(file)) Assert.Equal(new Size(980, 620), img.Size);
        }
    }
}
