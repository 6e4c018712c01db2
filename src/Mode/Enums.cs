namespace SI.MarsProxy.Mode
{
    public enum CheckResult
    {
        Success = 0,

        DataError = 1,

        HardwareTimeout = 2
    }

    public enum DataType
    {
        Data = 0,

        File = 1,

        /// <summary>
        /// 内存
        /// </summary>
        Mem = 2,
    }

    /// <summary>
    /// Codes are not contiguous: 0 to 11, Failed is -1, then 0xF9 to 0xFF. unkonwn has no explicit
    /// value, so it takes 0xFE from the member above it, and inserting a member between them would
    /// shift it.
    /// </summary>
    public enum ReplyPackageResult
    {
        /// <summary>
        /// 正确
        /// </summary>
        ok = 0x0,

        /// <summary>
        /// 配屏信息错误
        /// </summary>
        scrInfoErr = 0x1,

        /// <summary>
        /// 接收表示错误
        /// </summary>
        recvErrResp = 0x2,

        /// <summary>
        /// 硬件异常
        /// </summary>
        hardwareExcp = 0x3,

        /// <summary>
        /// lct接收数据错误
        /// </summary>
        lctRecvDataErr = 4,

        /// <summary>
        /// lct接收文件错误
        /// </summary>
        lctRecvFileErr = 5,

        /// <summary>
        /// 不支持错误
        /// </summary>
        notSupport = 6,

        /// <summary>
        /// 文件有误
        /// </summary>
        fileErr = 7,

        /// <summary>
        /// 参数错误
        /// </summary>
        paraErr = 8,

        /// <summary>
        /// 失败
        /// </summary>
        Failed = -1,

        /// <summary>
        /// 抛出了异常
        /// </summary>
        RaiseAnException = 9,

        /// <summary>
        /// 数据错误
        /// </summary>
        DataError = 10,

        /// <summary>
        /// 操作取消
        /// </summary>
        Cancelled = 11,

        /// <summary>
        /// fileSendNotExist
        /// </summary>
        fileSendNotExist = 0xF9,

        /// <summary>
        /// deviceSpaceNoEnough
        /// </summary>
        deviceSpaceNoEnough = 0xFA,

        /// <summary>
        /// fileDataNotEnough
        /// </summary>
        fileDataNotEnough = 0xFB,

        /// <summary>
        /// fileCrcErr
        /// </summary>
        fileCrcErr = 0xFC,

        /// <summary>
        /// createCheckCodeError
        /// </summary>
        createCheckCodeError = 0xFD,

        /// <summary>
        /// unknown
        /// </summary>
        unkonwn,

        /// <summary>
        /// 超时
        /// </summary>
        timeout = 0xFF
    }

    /// <summary>
    /// ok through unknownCmd take 0 to 4 by their order, so reordering or inserting members changes
    /// their values; invalid stays 255.
    /// </summary>
    [System.Serializable]
    public enum AckResults
    {
        ok,

        timeout,//COMMAND_FORMCAT_ERR_OUT_TIME

        requestCrcErr,//COMMAND_FORMCAT_ERR_CRC

        replyCrcErr,//COMMAND_COMFIRM_ERR

        unknownCmd,//COMMAND_FORMCAT_ERR

        invalid = 255
    }
}
