namespace SI.MarsProxy.Commom
{
    /// <summary>
    /// These are static readonly rather than const, so other assemblies read the values at run time
    /// instead of copying them in at compile time.
    /// </summary>
    public static class CommandTimeOut
    {
        /// <summary>
        /// s命令超时时间
        /// </summary>
        public static readonly int SENDER_SIMPLYCOMMAND_TIMEOUT = 1000;

        /// <summary>
        /// 普通命令超时  2000,发送不会超时，接收无响应会超时
        /// </summary>
        public static readonly int SENDER_COMMONCOMMAND_TIMEOUT = 2000;

        /// <summary>
        /// 保存超时
        /// </summary>
        public static readonly int SENDER_SAVEPARAMS_TIMEOUT = 3000;

        /// <summary>
        /// 发送２０Ｋ文件
        /// </summary>
        public static readonly int SENDER_SIMPLYFILE_TIMEOUT = 10 * 1000;
    }
}
