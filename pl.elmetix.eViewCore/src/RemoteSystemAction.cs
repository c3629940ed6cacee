namespace pl.elmetix.eViewCore;

/// <summary>
/// Wire values of the remote tool actions; one byte each in the system-action packets.
/// </summary>
public enum RemoteSystemAction : byte
{
    Unknown = 0,
    ExploreC = 1,
    ExploreIntel = 2,
    ExploreSys = 3,
    CmdSys = 4,
    CmdIntel = 5,
    CmdC = 6,
    CleanTempAdmin = 7
}

/// <summary>
/// One entry of a tools menu: the action, its caption, and whether it is the menu's default entry.
/// </summary>
public sealed record RemoteSystemActionDefinition(RemoteSystemAction Action, string Label, bool IsDefault);

/// <summary>
/// Kind of the data left by the last capture. The numbers match the viewer's capture-kind byte.
/// </summary>
public enum ScreenCapturePacketKind : byte
{
    None = 0,
    DxFullFrame = 1,
    EcoDxFrame = 2,
    GdiFullFrame = 3,
    MagnificationFullFrame = 4,
    SecureFullFrame = 8,
    Error = 255
}
