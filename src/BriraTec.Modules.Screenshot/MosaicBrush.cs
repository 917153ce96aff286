namespace BriraTec.Modules.Screenshot;

/// <summary>马赛克笔刷：只处理笔刷所在的一小块 Bgra32 像素，不扫全图。</summary>
public static class MosaicBrush
{
    /// <summary>
    /// Pixelates the circle of radius around (cx, cy): each pixel takes the average of its block
    /// (a grid of block pixels from the image's origin, averaged from baseline), blended over the
    /// baseline pixel by opacity, and is written into working. Nothing outside cx±radius, cy±radius
    /// is written. Both buffers are width × height Bgra32 with a stride of width × 4.
    /// </summary>
    public static void Paint(byte[] working, byte[] baseline, int width, int height,
        int cx, int cy, int radius, int block, double opacity)
    {
        var stride = width * 4;
        var x0 = Math.Max(0, cx - radius);
        var y0 = Math.Max(0, cy - radius);
        var x1 = Math.Min(width - 1, cx + radius);
        var y1 = Math.Min(height - 1, cy + radius);
        var average = new double[4];
        // 按颗粒网格逐块处理：每块只算一次平均色，再写回块内落在圆里的像素。
        for (var by = y0 / block * block; by <= y1; by += block)
        {
            for (var bx = x0 / block * block; bx <= x1; bx += block)
            {
                var bw = Math.Min(block, width - bx);
                var bh = Math.Min(block, height - by);
                Array.Clear(average);
                for (var y = by; y < by + bh; y++)
                    for (var x = bx; x < bx + bw; x++)
                        for (var c = 0; c < 4; c++)
                            average[c] += baseline[y * stride + x * 4 + c];
                for (var c = 0; c < 4; c++) average[c] /= bw * bh;

                for (var y = Math.Max(by, y0); y < Math.Min(by + bh, y1 + 1); y++)
                {
                    for (var x = Math.Max(bx, x0); x < Math.Min(bx + bw, x1 + 1); x++)
                    {
                        var dx = x - cx;
                        var dy = y - cy;
                        if (dx * dx + dy * dy > radius * radius) continue;
                        var i = y * stride + x * 4;
                        for (var c = 0; c < 4; c++)
                            working[i + c] = (byte)Math.Round(baseline[i + c] + (average[c] - baseline[i + c]) * opacity);
                    }
                }
            }
        }
    }
}
