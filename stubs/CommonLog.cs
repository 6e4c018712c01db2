// Stand-in for the host application's Common.Log library: each entry is written as one line
// (level, caption, content) to the console.
using System;

namespace Common.Log
{
    public enum ErrLevel
    {
        Info,
        Error
    }

    public class MsgInfo
    {
        public string Caption { get; set; }

        public string Content { get; set; }

        public ErrLevel ErrLevel { get; set; }
    }

    public static class LogHelper
    {
        public static void WriteLog(MsgInfo msg)
        {
            Console.WriteLine("[{0}] {1}: {2}", msg.ErrLevel, msg.Caption, msg.Content);
        }

        public static void WriteLog(string caption, string content, ErrLevel level)
        {
            WriteLog(new MsgInfo() { Caption = caption, Content = content, ErrLevel = level });
        }

        public static void WriteLog(string caption, Exception err)
        {
            WriteLog(caption, err.ToString(), ErrLevel.Error);
        }
    }
}
