/*
 * Public fields carrying a reply result, a message, its language key and a data object.
 */
namespace SI.MarsProxy.Mode
{
    public class ResultData
    {
        public ReplyPackageResult ReplyPackageResult;
        public string ResultMsg;
        public string ResultMsgLanguageKey;
        public object GetDataObject;
    }
}
