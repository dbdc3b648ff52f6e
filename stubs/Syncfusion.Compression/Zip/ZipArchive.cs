// Stand-in for the Syncfusion Compression library, which the registry here does not serve.
// It holds only what DalmeBex calls and hands the work on to System.IO.Compression.
using System.Collections.Generic;
using System.IO;

namespace Syncfusion.Compression.Zip
{
    public class ZipArchive
    {
        private readonly List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();

        // Best, the only level DalmeBex sets, is written at the smallest size.
        public CompressionLevel DefaultCompressionLevel { get; set; }

        // The file is read here, so a file that can't be read throws before anything is written.
        public void AddFile(string fileName)
        {
            files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(fileName), File.ReadAllBytes(fileName)));
        }

        public void Save(string fileName)
        {
            using (FileStream stream = File.Create(fileName))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, byte[]> file in files)
                {
                    using (Stream entry = archive.CreateEntry(file.Key, System.IO.Compression.CompressionLevel.SmallestSize).Open())
                    {
                        entry.Write(file.Value, 0, file.Value.Length);
                    }
                }
            }
        }
    }
}
