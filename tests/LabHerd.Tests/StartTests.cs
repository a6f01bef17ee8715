using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainFormBuilds()
    {
        using (var f = new MainForm())
        {
            Assert.NotNull(f);
        }
    }
}
