using BriraTec.Modules.Screenshot;

namespace BriraTec.Tests.Screenshot;

public class MosaicBrushTests
{
    [Fact]
    public void CirclePixelsTakeTheirBlocksAverageBlendedAndNothingElseIsWritten()
    {
        // 6 × 6 Bgra32: blue = (y*6+x)*4, green 0, red 200, alpha 255. Blocks of 4 from the
        // origin, so the blocks at x 4..5 or y 4..5 are cut by the image's edge.
        const int size = 6;
        var baseline = new byte[size * size * 4];
        for (var i = 0; i < size * size; i++)
        {
            baseline[i * 4] = (byte)(i * 4);
            baseline[i * 4 + 2] = 200;
            baseline[i * 4 + 3] = 255;
        }
        var working = Enumerable.Repeat((byte)7, baseline.Length).ToArray();

        MosaicBrush.Paint(working, baseline, size, size, 5, 5, 2, 4, 0.5);

        byte Blue(int x, int y) => working[(y * size + x) * 4];
        // Inside the circle: baseline + (block average - baseline) * 0.5.
        Assert.Equal(133, Blue(5, 5));   // block 4..5 × 4..5: average 126, own 140
        Assert.Equal(119, Blue(4, 4));   // same block, own 112
        Assert.Equal(123, Blue(3, 5));   // block 0..3 × 4..5: average 114, own 132
        Assert.Equal(73, Blue(5, 3));    // block 4..5 × 0..3: average 54, own 92
        Assert.Equal([133, 0, 200, 255], working.Skip((5 * size + 5) * 4).Take(4));
        // In the square but outside the circle, and outside the square: not written.
        Assert.Equal(7, Blue(3, 3));
        Assert.Equal(7, Blue(2, 5));
        Assert.Equal(7, Blue(5, 2));
        // The circle of radius 2 in the image's corner holds six pixels; no other one was written.
        Assert.Equal(6, Enumerable.Range(0, size * size).Count(i => working[i * 4 + 3] == 255));
    }
}
