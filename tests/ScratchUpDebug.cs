namespace CysaLia.Tests
{
    public static class ScratchUpDebug
    {
        static bool done;
        public static void Init()
        {
            if (done) return; done = true; CysaLiaLib.Utility.Log.GetDefaultLog();
            var fa = new log4net.Appender.FileAppender { File = "/tmp/up-test.log", AppendToFile = false, Layout = new log4net.Layout.PatternLayout("%d [%t] %-5p %c - %m%n") };
            fa.ActivateOptions();
            foreach (var repo in log4net.LogManager.GetAllRepositories()) log4net.Config.BasicConfigurator.Configure(repo, fa);
        }
    }
}
