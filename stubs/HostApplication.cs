// Stand-in for the host LED control application's constants (its Frame.CustomCommon and
// FrameWork.GlobalCommon libraries), as far as SI.MarsProxy reads them.
using System.IO;

namespace Frame.CustomCommon.CommonApplication
{
    public static class ConstValue
    {
        /// <summary>
        /// LCT has already started the Mars service; set by the host application.
        /// </summary>
        public static bool isLCTStartImage = false;
    }
}

namespace FrameWork.GlobalCommon.CommonApplication
{
    public static class ApplicationConstants
    {
        /// <summary>
        /// The temp .bin file that file reads go through.
        /// </summary>
        public static readonly string TEMP_BIN_FILE = Path.Combine(Path.GetTempPath(), "SI.MarsProxy.temp.bin");
    }
}
