/*
 * Console entry point: matches UI culture to the machine culture, configures logging, then either
 * prints usage and returns -1 with no arguments or loads app configuration and returns
 * ProcessArguments' result, flushing both output streams before exit.
 */
using System;
using System.Globalization;
using System.Threading;
using iPrntRenderer;

namespace iPrntRendCmd
{
class iPrntRendConsoleAppMain
{
 [STAThread]
  static int Main(string[] args)
  {
	int exitVal = 0;
    log.Debug("Console App Main(): Getting the local machine locale setting");
	Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;

    RendererLogManager.Configure(Global.DIR_LOC + Global.confDir);
	iPrntRendConsoleApp cApp = new iPrntRendConsoleApp();
    if (args.Length == 0) 
			{
	    cApp.ConsoleAppUsage();
 	    exitVal = -1;
           }
	else 
      {
		ConfigProperties config = ConfigProperties.Instance;
		config.load(Global.appConfigFile);
	  log.Debug("Console App Main(): Testing logging infrastructure");
	  exitVal = cApp.ProcessArguments(args);
	  // A -1 result doubles as the bad-arguments signal, so usage is printed just as for an empty
	  // argument list.
	  if (exitVal == -1)
		  cApp.ConsoleAppUsage();
      }
      Console.Out.Flush();
      Console.Error.Flush();
	return  exitVal;
  }
  private static IRendererLog log =
		RendererLogManager.GetLogger(typeof (iPrntRendConsoleAppMain));

 }
}
