// Stand-in for App's hidden strings. The program keeps its texts encoded behind Strings.Get(id);
// they are not decoded here. Get returns the id's decimal digits, so every hidden text reads as
// its id (window texts, settings file, section and keys, remote method names, pipe prefix).
namespace App
{
    internal static class Strings
    {
        internal static string Get(int id)
        {
            return id.ToString();
        }
    }
}
