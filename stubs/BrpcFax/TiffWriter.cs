// Replacement for the outside fax library BrpcFax: writes the received pages as one TIFF file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrpcFax
{
    /// <summary>
    /// Writes bilevel pages, rows packed a bit a pixel with 1 black, as one uncompressed multi-page TIFF
    /// </summary>
    internal static class TiffWriter
    {
        /// <summary>
        /// Save the pages in the folder under a new name
        /// </summary>
        /// <returns>Name of the file</returns>
        public static string Save(string folder, IList<(int Width, int Height, byte[] Data)> pages)
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            for (var n = 0; ; n++)
            {
                var name = "FAX" + stamp + (n == 0 ? string.Empty : "_" + n) + ".tif";
                var path = Path.Combine(folder, name);
                if (File.Exists(path))
                {
                    continue;
                }

                using (var writer = new BinaryWriter(new FileStream(path, FileMode.CreateNew)))
                {
                    Write(writer, pages);
                }

                return name;
            }
        }

        private static void Write(BinaryWriter writer, IList<(int Width, int Height, byte[] Data)> pages)
        {
            const int tags = 8;
            writer.Write((ushort)0x4949);
            writer.Write((ushort)42);
            writer.Write(8u);
            for (var i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                var data = (uint)writer.BaseStream.Position + 2 + tags * 12 + 4;
                var next = (data + (uint)page.Data.Length + 1) & ~1u;
                writer.Write((ushort)tags);
                Entry(writer, 256, 4, (uint)page.Width);
                Entry(writer, 257, 4, (uint)page.Height);
                Entry(writer, 258, 3, 1);
                Entry(writer, 259, 3, 1);
                Entry(writer, 262, 3, 0);
                Entry(writer, 273, 4, data);
                Entry(writer, 278, 4, (uint)page.Height);
                Entry(writer, 279, 4, (uint)page.Data.Length);
                writer.Write(i == pages.Count - 1 ? 0u : next);
                writer.Write(page.Data);
                if (page.Data.Length % 2 == 1)
                {
                    writer.Write((byte)0);
                }
            }
        }

        /// <summary>
        /// One IFD entry of a single SHORT (type 3) or LONG (type 4) value
        /// </summary>
        private static void Entry(BinaryWriter writer, ushort tag, ushort type, uint value)
        {
            writer.Write(tag);
            writer.Write(type);
            writer.Write(1u);
            writer.Write(type == 3 ? value & 0xFFFF : value);
        }
    }
}
