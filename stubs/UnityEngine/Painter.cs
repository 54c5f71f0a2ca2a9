// A stand-in for Unity's Painter2D: fills the paths it is given into an RGBA canvas, and writes
// that canvas as a PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Painter2D collects subpaths from MoveTo, LineTo and Arc, and Fill tests each row's pixel
    /// centers against every edge to blend fillColor into an RGBA byte canvas. Png writes such a
    /// canvas as one IDAT chunk.
    /// </summary>
    public enum ArcDirection { Clockwise, CounterClockwise }

    public sealed class Painter2D
    {
        internal readonly int width, height;
        internal readonly byte[] pixels;
        readonly List<List<Vector2>> paths = new();
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1;

        internal Painter2D(int width, int height) { this.width = width; this.height = height; pixels = new byte[width * height * 4]; }

        List<Vector2> Current { get { if (paths.Count == 0) paths.Add(new()); return paths[^1]; } }
        public void BeginPath() => paths.Clear();
        public void MoveTo(Vector2 p) => paths.Add(new() { p });
        public void LineTo(Vector2 p) => Current.Add(p);
        public void ClosePath() { }
        // Arcs become short segments.
        public void Arc(Vector2 center, float radius, Angle start, Angle end, ArcDirection direction = ArcDirection.Clockwise)
        {
            // direction is ignored, so points always run from the start angle to the end angle. In
            // Unity it sets which way the arc turns.
            float a = start.ToRadians(), b = end.ToRadians();
            int steps = Math.Max(8, (int)(Math.Abs(b - a) * Math.Max(radius, 1) / 2));
            for (int i = 0; i <= steps; i++)
            {
                float t = a + (b - a) * i / steps;
                Current.Add(new Vector2(center.x + radius * MathF.Cos(t), center.y + radius * MathF.Sin(t)));
            }
        }

        // Even-odd scanline fill of all subpaths, blended over the canvas.
        public void Fill()
        {
            var edges = paths.Where(p => p.Count > 2).SelectMany(p => p.Select((v, i) => (v, w: p[(i + 1) % p.Count]))).ToList();
            var c = fillColor;
            for (int y = 0; y < height; y++)
            {
                float sy = y + .5f;
                var xs = edges.Where(e => (e.v.y <= sy) != (e.w.y <= sy)).Select(e => e.v.x + (sy - e.v.y) / (e.w.y - e.v.y) * (e.w.x - e.v.x)).OrderBy(x => x).ToList();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                    for (int x = Math.Max(0, (int)MathF.Ceiling(xs[k] - .5f)); x < Math.Min(width, (int)MathF.Ceiling(xs[k + 1] - .5f)); x++)
                    {
                        int o = (y * width + x) * 4;
                        pixels[o] = Blend(pixels[o], c.r, c.a); pixels[o + 1] = Blend(pixels[o + 1], c.g, c.a); pixels[o + 2] = Blend(pixels[o + 2], c.b, c.a);
                        pixels[o + 3] = (byte)Math.Min(255, pixels[o + 3] + c.a * (255 - pixels[o + 3]));
                    }
            }
        }
        static byte Blend(byte under, float value, float alpha) => (byte)Math.Clamp(under + (value * 255 - under) * alpha, 0, 255);
        /// <summary>
        /// Stroke draws nothing here, so strokeColor and lineWidth have no effect. Unity strokes
        /// the path.
        /// </summary>
        public void Stroke() { }
    }
}

namespace UnityEngine
{
    static class Png
    {
        internal static byte[] Encode(int width, int height, byte[] rgba)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                for (int y = 0; y < height; y++) { z.WriteByte(0); z.Write(rgba, y * width * 4, width * 4); }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            Put(header, 0, (uint)width); Put(header, 4, (uint)height); header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }
        static uint Crc(byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in data) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            return ~c;
        }
        static void Put(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[4]; Put(head, 0, (uint)data.Length); s.Write(head);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); s.Write(body);
            Put(head, 0, Crc(body)); s.Write(head);
        }
    }
}
