namespace ZenvaRex.src
{
    public static class Logger
    {
        // NLog.config beside the program decides where this goes (a file under logs/).
        public static readonly NLog.Logger log = NLog.LogManager.GetLogger("ZenvaRex");

        public static void Debug(string msg)
        {
            log.Debug(msg);
        }
    }
}
