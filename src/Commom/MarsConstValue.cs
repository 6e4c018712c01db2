/*
 * Holds fixed identifiers for reaching the Mars service: the process name it runs under and the
 * GUID this client is registered with.
 */
namespace SI.MarsProxy.Commom
{
    public static class MarsConstValue
    {
        /// <summary>
        /// Mars服务进程名(MarsServerProvider.exe)
        /// </summary>
        public static readonly string SERVICENAME = "MarsServerProvider";

        /// <summary>
        /// 本客户端在Mars服务注册的GUID
        /// </summary>
        public static readonly string SERVICEGUID = "8C6E1F0A-3B52-4D7E-9A41-6F2D5C0B7E93";
    }
}
