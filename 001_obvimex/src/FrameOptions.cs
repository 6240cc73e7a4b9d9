/// <summary>
/// Options of LengthPrefixedReader.ReadFrame; it carries no setting.
/// </summary>
internal sealed class FrameOptions
{
}
