/*
 * Builds disk and web paths under the application base directory and reads or writes whole text
 * files. The disk helpers join AppDomain.CurrentDomain.BaseDirectory, XMLSGlobal.Directory and a
 * shell directory with backslashes, and each has a web twin that uses forward slashes.
 * OpenTextFile and SaveTextFile use an encoding given by name. When no name is given they fall
 * back to GetEncoding, which sniffs a byte order mark and then rewinds the stream before the
 * reader or writer uses it.
 */
using System;
using System.Text;
using System.IO;

namespace XMLS
{
    public class XMLSFile
    {
        public static string GetMapPath(string strFilePath)
        {
            // Only forward slashes are converted, and no separator is inserted. For "upload/a.jpg"
            // the result is the base directory followed directly by "upload\a.jpg".
            return AppDomain.CurrentDomain.BaseDirectory + strFilePath.Replace("/", "\\");
        }

        public static string GetShellPath(string shellDirectory)
        {
            return AppDomain.CurrentDomain.BaseDirectory + XMLSGlobal.Directory + "\\" + shellDirectory + "\\";
        }

        public static string GetShellWebPath(string shellDirectory)
        {
            // The result is rooted at the site and ends in a slash, so a file name can be
            // appended. With shell directory "home" it is "/" + XMLSGlobal.Directory + "/home/".
            return "/" + XMLSGlobal.Directory + "/" + shellDirectory + "/";
        }
        public static string GetShellDirectoryFile(string filePath)
        {
            return AppDomain.CurrentDomain.BaseDirectory + XMLSGlobal.Directory + "\\" + filePath;
        }

        public static string GetShellFilePath(string shellDirectory, string filepath)
        {
            return AppDomain.CurrentDomain.BaseDirectory + XMLSGlobal.Directory + "\\" + shellDirectory + "\\" + filepath;
        }
        public static string GetShellWebFilePath(string shellDirectory, string filepath)
        {
            return "/" + XMLSGlobal.Directory + "/" + shellDirectory + "/" + filepath;
        }
        public static void CreateFolder(string filePath)
        {
            // For "a/b/c" the loop checks "a/b" and then "a/b/c", creating each missing level in
            // order. The first segment is only the starting prefix and is never checked itself.
            string[] names = filePath.Split('/');
            string path = names[0];
            for (int i = 1; i < names.Length; i++)
            {
                path += "/" + names[i];
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }

        public static void OpenTextFile(string filePath, string encoding, out string content)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                StreamReader r;
                if (string.IsNullOrEmpty(encoding))
                {
                    // Passing true lets a byte order mark at the start of the stream override the
                    // encoding, including an explicitly named one.
                    r = new StreamReader(fs, GetEncoding(fs), true);
                }
                else
                {
                    r = new StreamReader(fs, System.Text.Encoding.GetEncoding(encoding), true);
                }
                content = r.ReadToEnd();
                r.Close();
                fs.Close();
            }
        }

        public static void SaveTextFile(string filePath, string encoding, ref string Text)
        {
            // FileMode.Create truncates an existing file. When no encoding is named, GetEncoding
            // therefore sees an empty stream and returns Encoding.Default.
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                StreamWriter w;
                if (string.IsNullOrEmpty(encoding))
                {
                    w = new StreamWriter(fs, GetEncoding(fs));
                }
                else
                {
                    w = new StreamWriter(fs, System.Text.Encoding.GetEncoding(encoding));
                }
                w.Write(Text);
                w.Close();
                fs.Close();
            }
        }

        private static Encoding GetEncoding(FileStream p_fs)
        {
            // Encoding.Default is returned for a null or empty stream, or when no known mark is
            // found. The recognised marks are the three-byte UTF-8 mark and the two-byte UTF-16
            // little- and big-endian marks.
            Encoding enc = Encoding.Default;
            if (p_fs != null && p_fs.Length >= 1)
            {
                string start1 = "";
                string start2 = "";
                string start3 = "";

                p_fs.Seek(0, System.IO.SeekOrigin.Begin);

                start1 = Convert.ToByte(p_fs.ReadByte()).ToString("X");

                if (p_fs.Length >= 2)
                {
                    start2 = Convert.ToByte(p_fs.ReadByte()).ToString("X");
                }
                if (p_fs.Length >= 3)
                {
                    start3 = Convert.ToByte(p_fs.ReadByte()).ToString("X");
                }

                if (start1 == "EF" && start2 == "BB" && start3 == "BF")
                {
                    enc = Encoding.UTF8;
                }
                else if (start1 == "FF" && start2 == "FE")
                {
                    enc = Encoding.Unicode;
                }
                else if (start1 == "FE" && start2 == "FF")
                {
                    enc = Encoding.BigEndianUnicode;
                }

                // Rewinding leaves the stream at position 0, so the caller's reader or writer
                // starts at the first byte rather than after the sniffed ones.
                p_fs.Seek(0, System.IO.SeekOrigin.Begin);
            }
            return enc;
        }
    }
}
