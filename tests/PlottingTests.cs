/*
 * Parses frames with CoSA_protocol, hands the resulting Env values to Plotting.UpdatePlots, and
 * checks the traces it draws. These are the position and output lines indexed by scaled position,
 * the reference curve built from the four spline values, the 300-point real-time buffers and the
 * brake-area colour. Each test gets fresh objects, and the constructor creates the three models
 * and sets the splines before any sample is fed.
 */
using System.Linq;
using CoSAclass;
using Xunit;

public class PlottingTests
{
    readonly CoSA_protocol p = new CoSA_protocol();
    readonly Plotting plot = new Plotting();

    public PlottingTests()
    {
        plot.CreateModelLine();
        plot.CreateModelTime();
        plot.CreateModelInternal();
        (p.Env.SpLine1, p.Env.SpLine2, p.Env.SpLine3, p.Env.SpLine4) = (50, 100, 150, 200);
    }

    // Feeds a live frame and refreshes the plots as HandleData and RefreshOxy do.
    void Sample(int abs, string bits)
    {
        // Only Abs and the bit field vary, with Abs zero-padded to four digits; the fixed fields
        // give Trig 97, TrigC 294, Out 512, Hrs 5401 and SensPot 30.
        p.GetData($"<S>;{abs:D4};0097;0294;0512;005401;0000;0651;0030;0385;{bits};<E>\r\n");
        var e = p.Env;
        plot.UpdatePlots(e.Xpos, e.SpLine1, e.SpLine2, e.SpLine3, e.SpLine4, e.InitialForce + e.SensPot,
            e.Out, e.MaxBit, e.Abs, e.TrigC, e.Trig, e.Hrs, e.MinBit, e.BrakePot);
    }

    [Fact]
    public void TracesFollowTheSamples()
    {
        Sample(0, "000");
        Sample(512, "000");

        // Position 512 on a 0..1023 scale lands on X step 50, while the output trace uses 1025
        // rather than 1023 as its full scale.
        Assert.Equal((50, 512 * 100.0 / 1023), (plot.AbsLine.Points.Last().X, plot.AbsLine.Points.Last().Y));
        Assert.Equal((50, 512 * 100.0 / 1025), (plot.OutLine.Points.Last().X, plot.OutLine.Points.Last().Y));
        Assert.Equal((50, 294 * 100.0 / 1023), (plot.InTrigC.Points.Last().X, plot.InTrigC.Points.Last().Y));
        Assert.Equal(2, plot.OutLine.Points.Count); // unvisited steps 1..49 are left out

        // Reference: from Yzero (SensPot 30) to (15*50 + 36*100 + 36*150 + 13*200) / 100.
        Assert.Equal(101, plot.ParamLine.Points.Count);
        // The 101 points cover steps 0 to 100 inclusive, so the first and last points give the two
        // ends of the curve.
        Assert.Equal(30, plot.ParamLine.Points[0].Y, 6);
        Assert.Equal(123.5, plot.ParamLine.Points[100].Y, 6);

        // Two samples already yield 300 points per line, so the buffers are pre-filled and the
        // newest sample sits at index 299.
        foreach (var line in new[] { plot.RealTLine, plot.RealTLInt, plot.RealTrg, plot.RealTrgC, plot.RealLP })
            Assert.Equal(300, line.Points.Count);
        Assert.Equal((299, 512.0, 97.0, 294.0), (plot.RealTLInt.Points[299].X, plot.RealTLInt.Points[299].Y,
            plot.RealTrg.Points[299].Y, plot.RealTrgC.Points[299].Y));
        // The hours field 5401 is divided by 2000, which gives 2.7005.
        Assert.Equal(5401 / 2000.0, plot.RealLP.Points[299].Y, 6);
    }

    [Fact]
    public void SamplesBeforeZeroOrAboveRangeDrawNoTraceYet()
    {
        Sample(512, "000");
        // No output point is drawn until a sample at position 0 has been seen.
        Assert.Empty(plot.OutLine.Points);
        Sample(0, "000");
        Sample(1023, "000");
        Sample(1100, "000");
        // Position 1023 maps to (100, 100); the sample at 1100 adds no point, so that stays the
        // last one.
        Assert.Equal((100, 100.0), (plot.AbsLine.Points.Last().X, plot.AbsLine.Points.Last().Y));
    }

    [Theory]
    [InlineData("100", 70, 255, 0)]   // MinBit: red
    [InlineData("010", 70, 0, 128)]   // MaxBit: green
    [InlineData("000", 0, 255, 255)]  // neither: transparent
    public void BrakeAreaColour(string bits, byte a, byte r, byte g)
    {
        // The first character of the bit field sets MinBit and the second sets MaxBit.
        Sample(0, bits);
        var fill = plot.brakeArea.Fill;
        Assert.Equal((a, r, g), (fill.A, fill.R, fill.G));
    }
}
