// Stand-in for SystemInterface.IO.PathSafe, which no registry here serves: the three members that
// the parser calls, handed on to System.IO.Path.
namespace SystemInterface.IO
{
    public static class PathSafe
    {
        public static string GetFileNameWithoutExtension(string path) => System.IO.Path.GetFileNameWithoutExtension(path);

        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);

        public static string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
    }
}
