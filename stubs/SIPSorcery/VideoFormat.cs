// Stand-in for SIPSorceryMedia.Abstractions (the media types that SIPSorcery uses), which is not served
// here: the video format description that 001 and 009 build and read.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { VP8, VP9, H264, H265, Unknown }

public readonly struct VideoFormat
{
    public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000, string? parametersAndValues = null)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        Parameters = parametersAndValues;
        FormatName = codec.ToString();
    }

    public VideoFormat(string formatName, int formatID, int clockRate = 90000, string? parametersAndValues = null)
    {
        Codec = Enum.TryParse<VideoCodecsEnum>(formatName, ignoreCase: true, out var codec) ? codec : VideoCodecsEnum.Unknown;
        FormatID = formatID;
        ClockRate = clockRate;
        Parameters = parametersAndValues;
        FormatName = formatName;
    }

    public VideoCodecsEnum Codec { get; }
    public int FormatID { get; }
    public string FormatName { get; }
    public int ClockRate { get; }
    public string? Parameters { get; }
}
