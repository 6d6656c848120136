/*
 * Registers the assembly that defines ISCCBridge with COM+ when setup runs this installer, and
 * unregisters it on uninstall. Both steps log any exception to the install context instead of
 * rethrowing it.
 */
namespace SybeTor.SCCBridge
{
  using System;
  using System.EnterpriseServices;
  using System.Collections;
  using System.Runtime.InteropServices;
  using System.ComponentModel;
  using System.Configuration.Install;

  [RunInstaller(true)]
  [ComVisible(false)]
  public class Installer : System.Configuration.Install.Installer
  {
    private System.ComponentModel.Container components = null;

    public Installer()
    {
      InitializeComponent();
    }

    protected override void Dispose( bool disposing )
    {
      if(disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }

    public override void Install(IDictionary savedState)
    {
      try
      {
        string appName = null;
        string installLocation = typeof(ISCCBridge).Assembly.Location;

        // The type library path is the whole assembly path lowercased with ".dll" replaced, e.g.
        // "C:\Bin\Bridge.dll" becomes "c:\bin\bridge.tlb".
        string tlb = installLocation.ToLower().Replace(".dll", ".tlb");
        RegistrationHelper helper = new RegistrationHelper();

        // FindOrCreateTargetApplication reuses the target COM+ application if it exists and
        // creates it otherwise.
        helper.InstallAssembly(installLocation, ref appName, ref tlb, InstallationFlags.FindOrCreateTargetApplication);
      }
      catch(Exception ex)
      {
        // Failures are only logged, so Install returns normally even when registration did not
        // happen.
        this.Context.LogMessage(ex.ToString());
      }
    }

    public override void Uninstall(IDictionary savedState)
    {
      try
      {
        string appName = null;
        string installLocation = typeof(ISCCBridge).Assembly.Location;
          
        RegistrationHelper helper = new RegistrationHelper();

        helper.UninstallAssembly(installLocation, appName);
      }
      catch(Exception ex)
      {
        this.Context.LogMessage(ex.ToString());
      }
    }
  }
}
