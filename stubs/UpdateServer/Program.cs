// Stand-in for the update server that Update asks (it can't be had here). Bound to localhost:8080 only, it takes a
// folder holding the new version and serves, under the path and names that Update's two Uris name,
// version.txt (the FileVersion of StreamParty.exe in that folder) and StreamParty.rar (every file of that folder,
// packed at start into a RAR 4.x archive with the store method).
using System.Diagnostics;
using System.IO.Hashing;
using System.Text;

string folder = args[0];
string version = FileVersionInfo.GetVersionInfo(Path.Combine(folder, "StreamParty.exe")).FileVersion;
byte[] archive = Rar(Directory.GetFiles(folder));

var app = WebApplication.Create();
app.MapGet("/StreamParty/version.txt", () => Results.Text(version));
app.MapGet("/StreamParty/StreamParty.rar", () => Results.File(archive, "application/octet-stream"));
app.Run("http://localhost:8080");

// The marker, the archive header, a file header with the file's bytes for each file, and the end header.
static byte[] Rar(string[] files)
{
    var rar = new MemoryStream();
    var writer = new BinaryWriter(rar);
    writer.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 });
    Header(writer, 0x73, 0, new byte[6]);
    foreach (string file in files)
    {
        byte[] data = File.ReadAllBytes(file);
        byte[] name = Encoding.ASCII.GetBytes(Path.GetFileName(file));
        DateTime time = File.GetLastWriteTime(file);
        var fields = new MemoryStream();
        var field = new BinaryWriter(fields);
        field.Write((uint)data.Length); // packed size
        field.Write((uint)data.Length); // unpacked size
        field.Write((byte)2); // host OS
        field.Write(Crc32.HashToUInt32(data));
        field.Write((uint)((time.Year - 1980) << 25 | time.Month << 21 | time.Day << 16 | time.Hour << 11 | time.Minute << 5 | time.Second / 2));
        field.Write((byte)20); // version
        field.Write((byte)0x30); // store
        field.Write((ushort)name.Length);
        field.Write(0x20u); // attributes
        field.Write(name);
        Header(writer, 0x74, 0x8000, fields.ToArray());
        writer.Write(data);
    }
    Header(writer, 0x7B, 0x4000, new byte[0]);
    return rar.ToArray();
}

// A header: the low 16 bits of the CRC-32 of its own bytes, then its type, flags, size and fields.
static void Header(BinaryWriter writer, byte type, ushort flags, byte[] fields)
{
    var header = new MemoryStream();
    var field = new BinaryWriter(header);
    field.Write(type);
    field.Write(flags);
    field.Write((ushort)(7 + fields.Length));
    field.Write(fields);
    byte[] bytes = header.ToArray();
    writer.Write((ushort)Crc32.HashToUInt32(bytes));
    writer.Write(bytes);
}
