using System;
using System.Diagnostics;
using System.IO;

namespace ISP
{
    public static class WinCE32API
    {
        /// <summary>
        /// The executable's file version as "a.b.c.d", or "" where the file is missing or has none.
        /// </summary>
        public static string GetVersionInfo(string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }

            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (String.IsNullOrEmpty(info.FileVersion))
            {
                return "";
            }
            return String.Format("{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
