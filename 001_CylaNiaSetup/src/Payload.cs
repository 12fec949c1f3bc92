using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace CylaNia.Setup
{
    /// <summary>
    /// The files to install, read from the archive tail of the setup EXE itself.
    /// Extraction is streamed — nothing is ever held whole in RAM: the source stream seeks
    /// to the entry and the bytes are copied straight to the target, hashing them on the fly
    /// against the table of contents.
    /// </summary>
    sealed class Payload
    {
        const string Magic = "MELSETUP";
        /// <summary>
        /// The last 20 bytes of the file hold, in order: the table offset (8), the entry count (4)
        /// and the ASCII magic (8).
        /// </summary>
        const int TrailerSize = 8 + sizeof(long) + sizeof(int); // magic + table offset + count

        public sealed class Entry
        {
            public Entry(string name, long offset, long length, string sha256)
            {
                Name = name; Offset = offset; Length = length; Sha256 = sha256;
            }

            public string Name { get; }
            public long Offset { get; }
            public long Length { get; }
            public string Sha256 { get; }
        }

        Payload(string file, IReadOnlyList<Entry> entries)
        {
            File = file;
            Entries = entries;
        }

        /// <summary>The running setup file (equals <see cref="SelfPath"/> when the payload is the setup itself).</summary>
        public string File { get; }
        public IReadOnlyList<Entry> Entries { get; }

        /// <summary>True when this copy carries a copy of the app — false in the bare uninstaller copy (<c>Uninstall.exe</c>).</summary>
        public bool HasApp => Find(Installer.AppExe) is not null;

        public Entry? Find(string name) =>
            Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

        public long SizeOf(string name) => Find(name)?.Length ?? 0;

        /// <summary>The running setup file.</summary>
        public static string SelfPath => Assembly.GetExecutingAssembly().Location!;

        /// <summary>
        /// Reads the table of contents from the end of the running EXE. A file without the
        /// trailer gives an empty list.
        /// </summary>
        public static Payload Read()
        {
            var file = SelfPath;
            var entries = new List<Entry>();
            try
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A file no larger than the trailer has no payload and gives an empty list.
                if (stream.Length <= TrailerSize)
                    return new Payload(file, entries);

                using var reader = new BinaryReader(stream, Encoding.UTF8);
                stream.Seek(-TrailerSize, SeekOrigin.End);
                var tableOffset = reader.ReadInt64();
                var count       = reader.ReadInt32();
                var magic       = Encoding.ASCII.GetString(reader.ReadBytes(8));
                // Bounds checks reject stray bytes that happen to sit where the trailer would be.
                // The count must be between 1 and 99.
                if (magic != Magic || tableOffset <= 0 || tableOffset >= stream.Length || count is <= 0 or >= 100)
                    return new Payload(file, entries);

                stream.Seek(tableOffset, SeekOrigin.Begin);
                for (var i = 0; i < count; i++)
                    entries.Add(new Entry(reader.ReadString(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadString()));
            }
            catch (Exception)
            {
                // An empty list makes HasApp false, so Program treats this copy as the
                // uninstaller.
                entries.Clear(); // a damaged table of contents means there's simply no payload
            }
            return new Payload(file, entries);
        }

        /// <summary>
        /// Copies an entry out of the archive to <paramref name="target"/>, reporting the
        /// bytes copied as it goes. Throws and deletes the copy if it doesn't match the
        /// hash in the table of contents.
        /// </summary>
        public void Extract(Entry entry, string target, Action<long> copied)
        {
            using var source = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            // FileMode.Create truncates any ".new" left by an earlier attempt.
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
            using var sha    = SHA256.Create();

            source.Seek(entry.Offset, SeekOrigin.Begin);
            var buffer = new byte[1024 * 1024];
            var remaining = entry.Length;
            while (remaining > 0)
            {
                // The read never exceeds the bytes remaining, so it never runs into the next
                // entry.
                var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read <= 0) throw new InvalidDataException("The setup file is incomplete. Download it again.");
                output.Write(buffer, 0, read);
                sha.TransformBlock(buffer, 0, read, null, 0);
                remaining -= read;
                copied(read);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

            // BitConverter gives uppercase hex with dashes. Once the dashes are removed, the
            // comparison ignores case.
            var digest = BitConverter.ToString(sha.Hash!).Replace("-", "");
            if (!string.Equals(digest, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The write handle was opened with FileShare.None and must be closed before the
                // file can be deleted.
                output.Dispose();
                System.IO.File.Delete(target);
                throw new InvalidDataException(entry.Name + " in the setup file is damaged. Download the setup again.");
            }
        }
    }
}
