using System.IO;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void KitDrivesTheWindow()
    {
        var f = Kit.Start();
        try
        {
            Kit.Click(f, "4 Run");
            Kit.Pump(200);
            MessageBox.Show(f, "hello there", "LabHerd", MessageBoxButtons.OKCancel);
            Assert.Contains("hello there", Kit.Dialogs);
        }
        finally { Kit.Close(f); }
        Assert.True(File.Exists(Path.Combine(Kit.CfgDir, "settings.ini")));
    }
}
