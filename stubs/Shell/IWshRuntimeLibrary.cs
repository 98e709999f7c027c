// Stand-in for the Windows Script Host's COM library IWshRuntimeLibrary, which Mono does not
// have: WshShellClass.CreateShortcut returns a WshShortcut whose TargetPath is read from the .lnk
// file's own bytes (the local base path and suffix of its link information).
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface WshShortcut
    {
        string TargetPath { get; }
    }

    public class WshShellClass
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private class Shortcut : WshShortcut
        {
            private string _targetPath = string.Empty;

            public Shortcut(string pathLink)
            {
                if (File.Exists(pathLink))
                {
                    _targetPath = ReadTarget(File.ReadAllBytes(pathLink));
                }
            }

            /// <summary>
            /// TargetPath is read-only in this stub and no Save exists; the Windows Script Host's
            /// shortcut lets TargetPath be set and saved.
            /// </summary>
            public string TargetPath
            {
                get { return _targetPath; }
            }

            private static string ReadTarget(byte[] data)
            {
                const int HasLinkTargetIDList = 0x1;
                const int HasLinkInfo = 0x2;
                if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C)
                {
                    return string.Empty;
                }
                int flags = BitConverter.ToInt32(data, 0x14);
                int pos = 0x4C;
                if ((flags & HasLinkTargetIDList) != 0)
                {
                    pos += 2 + BitConverter.ToUInt16(data, pos);
                }
                // A link without link information gives an empty target in this stub, where the
                // Windows Script Host still resolves a path from the link's item ID list.
                if ((flags & HasLinkInfo) == 0)
                {
                    return string.Empty;
                }
                int headerSize = BitConverter.ToInt32(data, pos + 4);
                int localBasePath = BitConverter.ToInt32(data, pos + 16);
                int commonPathSuffix = BitConverter.ToInt32(data, pos + 24);
                if (headerSize >= 0x24)
                {
                    int localBasePathUnicode = BitConverter.ToInt32(data, pos + 28);
                    int commonPathSuffixUnicode = BitConverter.ToInt32(data, pos + 32);
                    return UnicodeString(data, pos + localBasePathUnicode) + UnicodeString(data, pos + commonPathSuffixUnicode);
                }
                return AnsiString(data, pos + localBasePath) + AnsiString(data, pos + commonPathSuffix);
            }

            private static string AnsiString(byte[] data, int start)
            {
                int end = start;
                while (end < data.Length && data[end] != 0)
                {
                    end++;
                }
                return Encoding.Default.GetString(data, start, end - start);
            }

            private static string UnicodeString(byte[] data, int start)
            {
                int end = start;
                while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
                {
                    end += 2;
                }
                return Encoding.Unicode.GetString(data, start, end - start);
            }
        }
    }
}
