namespace CysaLia.Tests
{
    public static class ScratchUpDebug
    {
        static log4net.Appender.FileAppender fa;
        public static void Init()
        {
            CysaLiaLib.Utility.Log.GetDefaultLog();
            if (fa == null) { fa = new log4net.Appender.FileAppender { File = "/tmp/up-test2.log", AppendToFile = true, Layout = new log4net.Layout.PatternLayout("%d [%t] %-5p %c - %m%n") }; fa.ActivateOptions(); }
            foreach (var repo in log4net.LogManager.GetAllRepositories()) log4net.Config.BasicConfigurator.Configure(repo, fa);
            log4net.LogManager.GetLogger("App.Logging").Info("TESTSTART " + System.Environment.StackTrace.Split('\n')[3]);
        }
    }
}
