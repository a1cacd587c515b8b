/*
 * One file to fetch: relative path, Base64 MD5 hash, byte size; Path aliases FilePath.
 */
namespace GARMEREL.Update
{
    public class UpdateFile
    {
        public string FilePath { get; set; }
        public string Path { get { return FilePath; } set { FilePath = value; } }
        public string Hash { get; set; }
        public long Size { get; set; }
    }
}
