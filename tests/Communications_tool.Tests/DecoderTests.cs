namespace Communications_tool.Tests;

public class DecoderTests
{
    [Fact]
    public void SmokeDecode()
    {
        var e = FrameMonitorDecoder.Decode("Raw", FrameDirection.Transmit, new byte[] { 1, 2 }, "x");
        Assert.NotEmpty(e.Fields);
    }
}
