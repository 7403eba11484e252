/*
 * Declares two byte-backed enumerations: the kinds of company gear, with None as the zero value,
 * and the named action cues the gear uses.
 */
namespace PrzedmiotyKompanii;

internal enum Gear : byte
{
    /// <summary>
    /// As the zero value, None is what an unset Gear reads as.
    /// </summary>
    None,
    Gum,
    Bean,
    Drum,
    Slime,
    Tape,
    Receipt,
    Bundle,
    UltraGum,
    Eye,
    BrainJar,
    Syringe,
    FriendSpawner,
    SmileCannon,
    Wand,
    PocketBridge,
    FuseClamp,
    EmployeeDecoy,
    IncidentRecorder,
    ShiftSwap,
    ScrapInsurance
}

internal enum GearCue : byte
{
    EyeOpen,
    MarkReceipt,
    PeelTape,
    SealTape,
    FriendClick,
    LiftJar,
    StopGesture,
    SealJar,
    RaiseSyringe,
    Inject,
    ReturnBrain
}
