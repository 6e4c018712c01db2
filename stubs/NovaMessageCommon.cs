// Stand-in for NovaStar's Nova.Message.Common and Nova.IO.Port: the package results that
// SI.MarsProxy checks when a request to a controller completes.
namespace Nova.Message.Common
{
    public enum PackageResults
    {
        Ok,
        Failed
    }

    public abstract class PackageBase
    {
        public PackageResults PackResult { get; set; }

        public Nova.IO.Port.CommResults CommResult { get; set; }

        public int AckCode { get; set; }
    }
}

namespace Nova.IO.Port
{
    public enum CommResults
    {
        Suc,
        Failed
    }
}
