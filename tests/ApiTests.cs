/*
 * Checks how StrExtract picks the nth delimited value. Also checks that IniReadValue ignores case,
 * surrounding spaces and ';' lines, and returns "" when anything is missing.
 */
using System.IO;
using MercatorApi;
using MercatorIni;
using Xunit;

namespace Tests
{
    public class ApiTests
    {
        [Fact]
        public void StrExtractCountsOccurrencesAndNeedsBothDelimiters()
        {
            string text = "a{1}b{2}c{3";
            Assert.Equal("1", Api.StrExtract(text, "{", "}"));
            Assert.Equal("2", Api.StrExtract(text, "{", "}", 2));
            // The third '{' has no closing '}', so it gives "" just as an absent fourth occurrence
            // does.
            Assert.Equal("", Api.StrExtract(text, "{", "}", 3));
            Assert.Equal("", Api.StrExtract(text, "{", "}", 4));
        }

        [Fact]
        public void IniReadValueIsEmptyWhenFileSectionOrKeyIsMissing()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[App]\r\n; Key=comment\r\n Port = 5061 \r\n[Other]\r\nKey=2\r\n");
            try
            {
                Assert.Equal("5061", new IniFile(path).IniReadValue("app", "PORT"));
                // The only Key under [App] is a ';' comment; Key=2 belongs to [Other].
                Assert.Equal("", new IniFile(path).IniReadValue("App", "Key"));
                Assert.Equal("", new IniFile(path).IniReadValue("None", "Port"));
                Assert.Equal("", new IniFile(path + ".missing").IniReadValue("App", "Port"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
