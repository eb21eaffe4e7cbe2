using System;
using System.IO;
using System.Linq;
using IxveRel;

// Plays the part of a program that uses the library: packs a file and reads it back.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
    return 1;
}
byte[] data = File.ReadAllBytes(args[0]);
byte[] container = null;
int size = 0;
new SegmentCompressor().compressSegment(ref data, ref container, ref size);
Console.WriteLine($"container: {size} bytes, header {Convert.ToHexString(container, 0, 16)}");
byte[] unpacked = BrabeBex.Decompress(container, out byte[] psi);
Console.WriteLine($"start data: {Convert.ToHexString(psi)}");
Console.WriteLine(unpacked.SequenceEqual(data) ? "unpacked bytes match the file" : "unpacked bytes differ from the file");
return 0;
