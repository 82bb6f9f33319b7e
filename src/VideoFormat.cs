/*
 * OutputFormat and TranscodingEngine travel as member names parsed back with Enum.Parse, so
 * renaming members breaks existing messages.
 */
namespace Nordetra.Video.Service.Interface
{
    public enum OutputFormat
    {
        Web,
        iPhone,
        iPhone4,
        iPad,
        Android2,
        Android3,
        Thumbnail
    }

    public enum TranscodingEngine
    {
        Handbrake,
        MicrosoftExpressionEncoder
    }

    public enum TranscodeStatus
    {
        InProgress,
        Success,
        Failed
    }
}
