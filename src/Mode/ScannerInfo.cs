namespace SI.MarsProxy.Mode
{
    /// <summary>
    /// 扫描仪相关信息
    /// </summary>
    public class ScannerInfo
    {
        /// <summary>
        /// 端口名
        /// </summary>
        public string PortName { get; set; }
        /// <summary>
        /// 发包地址
        /// </summary>
        public byte SenderAddr { get; set; }
        /// <summary>
        ///扫描仪端口地址
        /// </summary>
        public byte PortAddr { get; set; }

        /// <summary>
        /// 扫描仪板卡地址(板卡ID)
        /// </summary>
        public ushort ScanBoardAddr { get; set; }
        /// <summary>
        /// 是否是广播地址
        /// </summary>
        public bool IsBroadcast { get; set; }
    }
}
