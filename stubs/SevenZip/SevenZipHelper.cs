// Stands in for the LZMA SDK's SevenZipHelper (not served on NuGet): hands on to SharpCompress's LZMA
// encoder and writes the SDK's layout, 5 property bytes, the 8-byte input length, then the coded data.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public static class SevenZipHelper
    {
        public static byte[] Compress(byte[] input)
        {
            MemoryStream coded = new MemoryStream();
            byte[] properties;
            using (LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, coded))
            {
                lzma.Write(input, 0, input.Length);
                properties = lzma.Properties;
            }
            MemoryStream output = new MemoryStream();
            output.Write(properties, 0, properties.Length);
            output.Write(BitConverter.GetBytes((long)input.Length), 0, 8);
            byte[] data = coded.ToArray();
            output.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }
}
