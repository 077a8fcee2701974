/*
 * Runs the rendering service's ProjectInstaller through Install, Commit and Uninstall, sharing one
 * state Hashtable between the calls as installutil does. The uninstall runs in an empty working
 * folder that holds only a renderer pairing file, standing in for a computer without the
 * renderer's folders or the client's registry keys. It must delete that file and finish within 30
 * seconds. Afterwards the test restores the working directory and the log configuration and
 * reloads the renderer's server and driver lists.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using iPrint_Rendering_Service;
using iPrntRenderer;
using Xunit;

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// The rendering service's installer, run as installutil runs it.
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void UninstallSkipsTheFoldersAndRegistryKeysThatAreNotThere()
        {
            ProjectInstaller installer = new ProjectInstaller { Context = new InstallContext() };
            Hashtable state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);

            // A computer without the renderer's folders and without the client's registry keys.
            string dir = Path.Combine(TestEnvironment.WorkDir, "uninstalled");
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // The pairing file is written after the change of directory, so the uninstall is
                // checked on this folder.
                File.WriteAllText(Global.RendererConsts.RENDERER_DB, "<pairings/>");
                installer.Uninstall(state);
                Assert.False(File.Exists(Global.RendererConsts.RENDERER_DB));
            }
            finally
            {
                // The finally block undoes what the uninstall may have changed for later tests:
                // the working directory, the logging setup, and the renderer's lists of servers
                // and drivers.
                Environment.CurrentDirectory = TestEnvironment.WorkDir;
                RendererLogManager.Configure(Global.DIR_LOC + Global.confDir);
                Renderer.Instance.getRegisteredServersList();
                Renderer.Instance.getInstalledDriversList();
            }
            // The time check runs only after the cleanup and covers the whole uninstall.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "uninstall took " + watch.Elapsed);
        }
    }
}
