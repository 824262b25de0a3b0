/*
 * Feeds board replies to CoSA_protocol.GetData and checks both its status code and the Env fields
 * it fills. The codes are 0 for live frames, 1 for unparsable or unknown replies, 2 for dumps, 3
 * for getSys configuration, 5 for the identify line and 6 for SM/SB acknowledgements. Further
 * tests cover how configuration replies of 15 to 18 tokens map raw codes and fall back to
 * defaults. They also cover the round trip of tracking numbers and the weighted spline total.
 */
using System;
using CoSAclass;
using Xunit;

public class ProtocolTests
{
    // getSys= reply with 18 tokens: IIR raw 1, response raw 2, initial force 50, revision 1.12.
    const string FullCfg = "getSys=20;480;0;0;0;1;2;100;200;300;400;25;0;3;2;50;1.12;0\r\n";

    readonly CoSA_protocol p = new CoSA_protocol();

    [Theory]
    [InlineData("<S>;0512;0097;0294;-0100;005401;0000;0651;0030;0385;010;<E>\r\n", 512, 97, 294, -100, 5401, false, true)]
    [InlineData("#;0512;-0100;0651;0030;0385;02!\r\n", 512, 0, 0, -100, 0, true, false)]
    public void LiveFrameUpdatesEnv(string frame, int abs, int trig, int trigC, int outV, int hrs, bool minBit, bool maxBit)
    {
        // These are preset to 1 so that the short '#' frame, which carries no trigger or hours
        // fields, is seen to reset them to 0.
        p.Env.Trig = p.Env.TrigC = p.Env.Hrs = 1;
        Assert.Equal(0, p.GetData(frame));
        var e = p.Env;
        Assert.Equal((abs, trig, trigC, outV, hrs), (e.Abs, e.Trig, e.TrigC, e.Out, e.Hrs));
        Assert.Equal((651, 30, 385), (e.BrakePot, e.SensPot, e.CurvePot));
        Assert.Equal((minBit, maxBit), (e.MinBit, e.MaxBit));
    }

    [Theory]
    [InlineData("<S>;0512;0x97;0294;-0100;005401;0000;0651;0030;0385;010;<E>\r\n")] // not a number
    [InlineData("<S>;512;97;294;-100;5401;0;651;30;385;010;<E>\r\n")]              // under 60 characters
    [InlineData("getSys=20;480;0;0;0;1;2;100;200;300;400;25;0\r\n")]             // 13 tokens
    public void BadReplyReturnsOne(string reply)
    {
        // Each malformed reply must come back as status 1 rather than throwing, including a field
        // that is not a decimal number.
        Assert.Equal(1, p.GetData(reply));
    }

    [Fact]
    public void ReadConfiguration()
    {
        Assert.Equal(3, p.GetData(FullCfg));
        var e = p.Env;
        // Raw IIR code 1 becomes IIRcoef 2, and the seventh token gives CurveMap 2.
        Assert.Equal((20, 480, 2, 2), (e.ThsMin, e.ThsMax, e.IIRcoef, e.CurveMap));
        Assert.Equal((100, 200, 300, 400, 25f), (e.SpLine1, e.SpLine2, e.SpLine3, e.SpLine4, e.SpTot));
        // Raw response code 2 becomes Responce 3.
        Assert.Equal((3, 3, 50, "1.12"), (e.DispMode, e.Responce, e.InitialForce, e.FwRev));
    }

    [Theory]
    [InlineData("1", "2", 2, 3)]
    [InlineData("2", "4", 1, 2)]
    [InlineData("0", "10", 0, 1)]
    [InlineData("3", "5", 0, 0)]
    public void ConfigurationMapsIirAndResponse(string iir, string res, int iirCoef, int responce)
    {
        // Raw IIR codes map 1 to 2, 2 to 1, and both 0 and 3 to 0; raw response codes map 2 to 3,
        // 4 to 2, 10 to 1 and 5 to 0.
        p.GetData($"getSys=20;480;0;0;0;{iir};2;100;200;300;400;25;0;3;{res};50;1.12;0\r\n");
        Assert.Equal((iirCoef, responce), (p.Env.IIRcoef, p.Env.Responce));
    }

    [Theory]
    [InlineData("getSys=20;480;0;0;0;1;2;100;200;300;400;25;0;3;4;1.13;0\r\n", 3, 2, 50, "1.13")]
    [InlineData("getSys=20;480;0;0;0;1;2;100;200;300;400;25;0;3;1.14;0\r\n", 3, 1, 0, "1.14")]
    [InlineData("getSys=20;480;0;0;0;1;2;100;200;300;400;25;0;1.15;0\r\n", 0, 1, 0, "1.15")]
    public void ConfigurationLayoutByTokenCount(string reply, int dispMode, int responce, int initialForce, string fwRev)
    {
        // The full layout is loaded first so the test can see which fields a shorter reply keeps
        // and which it resets.
        p.GetData(FullCfg);
        Assert.Equal(3, p.GetData(reply));
        var e = p.Env;
        // With 17 tokens InitialForce keeps 50 from the earlier reply; with 16, Responce falls
        // back to 1 and InitialForce to 0; with 15, DispMode also becomes 0.
        Assert.Equal((dispMode, responce, initialForce, fwRev), (e.DispMode, e.Responce, e.InitialForce, e.FwRev));
    }

    [Theory]
    [InlineData("* CoSA - r.2-1000001234\r\n", true, "000001234")]
    [InlineData("* CoSA - r.2-0000005678\r\n", false, "000005678")]
    [InlineData("* CoSA - r.2-\r\n", false, "999999999")]
    public void IdentifyLine(string line, bool extended, string serNum)
    {
        // After "r.2-", a leading 1 sets Extended and a leading 0 leaves it false; the next nine
        // digits become SerNum, and an empty number gives 999999999.
        Assert.Equal(5, p.GetData(line));
        Assert.True(p.Env.Verified);
        Assert.Equal((extended, serNum), (p.Env.Extended, p.Env.SerNum));

        // An unrecognised reply returns 1 and clears Verified.
        Assert.Equal(1, p.GetData("Unknown command\r\n"));
        Assert.False(p.Env.Verified);
    }

    [Theory]
    [InlineData("DMP:0A;1F;FF;\r\n", 2)]
    [InlineData("SM;OK\r\n", 6)]
    [InlineData("SB;OK\r\n", 6)]
    public void DumpAndTestReplies(string reply, int status)
    {
        Assert.Equal(status, p.GetData(reply));
    }

    [Fact]
    public void TrackingNumberDecodesBack()
    {
        // Tracking dialog: count 3, HW 2, 17 May 2024; the board echoes it in its identify line.
        string tracking = p.BuildTracking(3, 2, 24, 5, 17).ToString("D10");
        // The tracking number is padded to ten digits and prefixed with 1, as an extended board
        // sends it; SerNum must then decode back to the original count, date and hardware
        // revision.
        p.GetData("* CoSA - r.2-1" + tracking + "\r\n");
        Assert.Equal("PN#3 17-05-2024 - HW2\r\n", p.DecodeTrackingToString(Convert.ToUInt32(p.Env.SerNum)));
    }

    [Theory]
    [InlineData(0u, 5u)]
    [InlineData(17u, 13u)]
    public void InvalidTrackingCode(uint day, uint month)
    {
        // A day of 0 or a month of 13 makes the decoder reject the code.
        Assert.Equal("Invalid tracking code", p.DecodeTrackingToString(p.BuildTracking(3, 2, 24, month, day)));
    }

    /// <summary>
    /// getSplineTot weights the four splines and divides by 100: 1540 + 7160 + 10740 + 5200 =
    /// 24640, which gives 246.4.
    /// </summary>
    [Fact]
    public void SplineTotal()
    {
        (p.Env.SpLine1, p.Env.SpLine2, p.Env.SpLine3, p.Env.SpLine4) = (100, 200, 300, 400);
        // (100*15.4 + 200*35.8 + 300*35.8 + 400*13.0) / 100
        Assert.Equal(246.4, p.getSplineTot(), 3);
    }
}
