// Stand-in for the XNA Framework 3.1 (the README lists its parts): content loading. A texture is
// <RootDirectory>/<asset>.png with the size from its PNG header; paths match case-insensitively.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentLoadException : Exception
    {
        internal ContentLoadException(string message) : base(message) { }
    }

    public class ContentManager
    {
        Dictionary<string, Texture2D> loaded = new Dictionary<string, Texture2D>();

        internal ContentManager() { }

        public string RootDirectory { get; set; }

        public virtual T Load<T>(string assetName)
        {
            // There is no shader compiler here: an effect needs no file.
            if (typeof(T) == typeof(Effect))
                return (T)(object)new Effect();
            string path = Find(Path.Combine(RootDirectory ?? "", assetName + ".png").Replace('\\', '/'));
            if (path == null)
                throw new ContentLoadException("Asset not found: " + assetName);
            Texture2D texture;
            if (!loaded.TryGetValue(path, out texture))
                loaded[path] = texture = ReadPng(path, assetName);
            return (T)(object)texture;
        }

        // Each part of the path matches a directory entry case-insensitively; null if none does.
        static string Find(string path)
        {
            string current = path.StartsWith("/") ? "/" : ".";
            foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(current, part);
                if (!File.Exists(next) && !Directory.Exists(next))
                {
                    if (!Directory.Exists(current))
                        return null;
                    next = null;
                    foreach (string entry in Directory.EnumerateFileSystemEntries(current))
                        if (string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase))
                            next = entry;
                    if (next == null)
                        return null;
                }
                current = next;
            }
            return File.Exists(current) ? current : null;
        }

        // Width and height are the big-endian ints at bytes 16 and 20 (the IHDR chunk).
        static Texture2D ReadPng(string path, string assetName)
        {
            byte[] header = new byte[24];
            using (FileStream file = File.OpenRead(path))
                if (file.ReadAtLeast(header, 24, false) < 24 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
                    throw new ContentLoadException("Not a PNG file: " + assetName);
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
        }
    }
}
