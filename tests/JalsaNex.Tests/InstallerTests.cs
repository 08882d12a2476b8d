extern alias setup;
using System.IO;
using Xunit;
using Installer = setup::JalsaNex.Installer;
using UpdateRecoveryException = setup::JalsaNex.UpdateRecoveryException;

public class InstallerTests
{
    // The new build's probe cannot start here: the install rolls back, and a folder that held
    // no install counts as recovered once it is empty again.
    [Fact]
    public void FailedProbeRollsBackIntoTheEmptyFolder()
    {
        string dir = Directory.CreateTempSubdirectory("raldetra-install-").FullName;
        try
        {
            var e = Assert.Throws<UpdateRecoveryException>(() => Installer.Install(dir, false, false, (_, _) => { }));
            Assert.True(e.Recovered);
            Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
