using System.IO;

namespace ZalvoVel.Data
{
    /// <summary>
    /// File content in memory, with the file name it came from or is to be saved under.
    /// </summary>
    public sealed class Blob
    {
        public Blob(string name, byte[] content)
        {
            Name = name;
            Content = content;
        }

        public string Name { get; }

        public byte[] Content { get; }

        public static Blob FromFile(string path)
        {
            return new Blob(Path.GetFileName(path), File.ReadAllBytes(path));
        }
    }
}
