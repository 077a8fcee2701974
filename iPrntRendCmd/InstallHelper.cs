using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using iPrntRenderer;
using iPrntRendResources.Properties;
using System.Resources;

namespace iPrntRendCmd
{
    /// <summary>
    /// Installer class for the iPrint Renderer
    /// </summary>
    [RunInstaller(true)]
    public class InstallHelper : Installer
    {
        private ResourceManager resources;
        private System.ComponentModel.IContainer components = null;
        public InstallHelper()
            : base()
        {
            // This call is required by the Designer.
            InitializeComponent();

            ConfigProperties configProps = ConfigProperties.Instance;
            configProps.load(Global.appConfigFile);

            resources = new System.Resources.ResourceManager(typeof(iPrntRendResources.Properties.Resources));
        }

        //This method unregisters the registered servers and removes
        //the renderer registry entries
        public override void Uninstall(IDictionary savedState)
        {
            if (!InstallUtil.IsMSRUpdateInstall())
            {
                try
                {
                    {
                        RendererLogManager.Configure(Global.DIR_LOC + Global.confDir);
                        //unregister the services
                        Renderer renObj = Renderer.Instance;

                        //get the list of registered services
                        renObj.getRegisteredServersList();

                        //get the list of installed drivers
                        renObj.getInstalledDriversList();

                        if (renObj.isServersRegistered())
                        {
                            renObj.AutoUnRegisterMe();
                        }

                        //remove the iPrint Renderer registry entries
                        Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
                        Microsoft.Win32.RegistryKey rendererKey = rk.OpenSubKey(Global.RendererConsts.RENDERER_REGISTRY_KEY, true);
                        if (null != rendererKey)
                        {
                           rendererKey.Close();
                           rk.DeleteSubKeyTree(Global.RendererConsts.RENDERER_REGISTRY_KEY);
                        }

                    }
                }
                catch (Exception )
                {
                    NativeMethods.MessageBox(IntPtr.Zero, resources.GetString("unistallDeRegisterFailure"), Global.RendererConsts.RENDERER_TITLE, 0);
                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }

}
