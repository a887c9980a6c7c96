// Stand-in for the carton calculator (zxjsq_app.exe) and its setup program, which are not here.
// It only appends the file name it was started under and its arguments to zxjsq_stub.log in the temp folder.
using System;
using System.IO;

namespace ZxjsqStub
{
    internal static class StubApp
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "zxjsq_stub.log"),
                AppDomain.CurrentDomain.FriendlyName + " " + string.Join(" ", args) + "\r\n");
        }
    }
}
