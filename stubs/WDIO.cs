// Stand-in for the maker's WDIO library: only the members WDActivation calls, handed on to System.IO.
namespace WDIO
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }
    }

    public static class Path
    {
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }
    }
}
