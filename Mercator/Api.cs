/*
 * Static helpers for paths, text, hashing, gzip and DataTable contents. Xsha1 and
 * DirectoryContentSha1 both hash through Sha1Hex. TrimEndDataSet, TrimEndDataTable and
 * ApplyDateTimeOffsetToDataTable all rewrite cells through MapColumns. CompressBytesToBytes and
 * DecompressBytesToBytes are gzip inverses of each other.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MercatorApi
{
    /// <summary>
    /// The user interface languages the programs tell apart; every other language is <c>other</c>.
    /// </summary>
    public enum ApiLangues
    {
        english,
        dutch,
        french,
        other
    }

    /// <summary>
    /// Text, file, compression and data helpers shared by App and McdHost.
    /// </summary>
    public static partial class Api
    {
        public static bool IsWeb;
        public static string RepData = "";
        public static string LastError = "";

        /// <summary>
        /// Appends a directory separator unless the path already ends with one.
        /// </summary>
        public static string AddBS(string path)
        {
            // Either separator counts as an existing ending; otherwise the platform separator is
            // added, so "C:\\App" becomes "C:\\App\\" on Windows.
            return path.EndsWith("\\") || path.EndsWith("/") ? path : path + Path.DirectorySeparatorChar;
        }

        public static string JustPath(string fileName)
        {
            // For "C:\\App\\app.exe" this gives "C:\\App" with no trailing separator, which is why
            // LogForm passes it through AddBS before adding the file name.
            return Path.GetDirectoryName(fileName);
        }

        public static string JustStem(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName);
        }

        public static string Left(string text, int length)
        {
            // A length beyond the text returns the text whole, so Left("abc", 24) is "abc".
            return text.Length <= length ? text : text.Substring(0, length);
        }

        /// <summary>
        /// SHA1 of the text's UTF-8 bytes, as lowercase hex.
        /// </summary>
        public static string Xsha1(string text)
        {
            return Sha1Hex(Encoding.UTF8.GetBytes(text));
        }

        static string Sha1Hex(byte[] data)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha1.ComputeHash(data))
                {
                    // "x2" gives two lowercase hex digits per byte, so the 20-byte SHA1 always
                    // becomes 40 characters. LogForm keeps the first 24, which are ASCII and so 24
                    // UTF-8 bytes, the key size CryptorEngine takes unhashed.
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        public static ApiLangues OsLanguage()
        {
            // Only the language part is compared, so "fr-BE" and "fr-FR" both map to french, and
            // "de" falls to other.
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "en":
                    return ApiLangues.english;
                case "nl":
                    return ApiLangues.dutch;
                case "fr":
                    return ApiLangues.french;
                default:
                    return ApiLangues.other;
            }
        }

        public static byte[] StringToBytes(string text, Encoding encoding)
        {
            return encoding.GetBytes(text);
        }

        public static string BytesToString(byte[] data, Encoding encoding)
        {
            return encoding.GetString(data);
        }

        public static string StrExtract(string text, string begin, string end)
        {
            return StrExtract(text, begin, end, 1);
        }

        /// <summary>
        /// The text between the occurrence-th (from 1) begin delimiter and the end delimiter that
        /// follows it; "" when either is missing.
        /// </summary>
        public static string StrExtract(string text, string begin, string end, int occurrence)
        {
            // Starting at -begin.Length makes the first search begin at index 0. For "a[x]b[y]"
            // with "[", "]" and occurrence 2, the begins are found at 1 and then 4, start becomes
            // 5, stop is 6, and the result is "y". An occurrence of 0 or less skips the loop and
            // returns the text before the first end.
            int start = -begin.Length;
            for (int found = 0; found < occurrence; found++)
            {
                // Each search resumes after the begin just found, so in "aaa" the begin "aa" is
                // counted once.
                start = text.IndexOf(begin, start + begin.Length, StringComparison.Ordinal);
                if (start < 0)
                {
                    return "";
                }
            }
            start += begin.Length;
            int stop = text.IndexOf(end, start, StringComparison.Ordinal);
            return stop < 0 ? "" : text.Substring(start, stop - start);
        }

        public static byte[] CompressBytesToBytes(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // The inner using has to end before ToArray, because GZipStream writes its last
                // block and footer only when disposed.
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public static byte[] DecompressBytesToBytes(byte[] data)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// One row for each file under the folder, subfolders included: its full path and the
        /// SHA1 of its content.
        /// </summary>
        public static DataTable DirectoryContentSha1(string folder)
        {
            DataTable files = new DataTable();
            files.Columns.Add("filename", typeof(string));
            files.Columns.Add("sha1checksum", typeof(string));
            // Every file is read whole into memory. Full paths make the rows the same whether the
            // folder was given relative or absolute.
            foreach (string fileName in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                files.Rows.Add(Path.GetFullPath(fileName), Sha1Hex(File.ReadAllBytes(fileName)));
            }
            return files;
        }

        /// <summary>
        /// Makes the text safe inside a quoted DataTable.Select literal.
        /// </summary>
        public static string UnquoteSql(string text)
        {
            // "O'Neil" becomes "O''Neil", which the Select expression reads back as one quote.
            return text.Replace("'", "''");
        }

        public static void TrimEndDataSet(DataSet dataSet, bool trimStart, bool trimEnd)
        {
            foreach (DataTable table in dataSet.Tables)
            {
                TrimEndDataTable(table, trimStart, trimEnd);
            }
        }

        public static void TrimEndDataTable(DataTable table, bool trimStart = false, bool trimEnd = true)
        {
            // With both flags false, each value is written back unchanged.
            MapColumns<string>(table, value =>
            {
                value = trimStart ? value.TrimStart() : value;
                return trimEnd ? value.TrimEnd() : value;
            });
        }

        public static void ApplyDateTimeOffsetToDataTable(DataTable table, TimeSpan offset)
        {
            // A negative offset moves values back. Columns typed DateTimeOffset are not touched,
            // since only exact DateTime columns match.
            MapColumns<DateTime>(table, value => value.Add(offset));
        }

        /// <summary>
        /// Replaces every non-null value of the table's writable columns of type T by map(value).
        /// </summary>
        static void MapColumns<T>(DataTable table, Func<T, T> map)
        {
            foreach (DataColumn column in table.Columns)
            {
                // Read-only columns are skipped, since writing to them would throw.
                if (column.DataType != typeof(T) || column.ReadOnly)
                {
                    continue;
                }
                foreach (DataRow row in table.Rows)
                {
                    // DBNull fails the type pattern, so empty cells are left as they are.
                    if (row[column] is T value)
                    {
                        row[column] = map(value);
                    }
                }
            }
        }
    }
}
