/*
 * Named values of CharacterInfo.unlockState (9 is the hidden premium state; below 9 is not listed).
 */
public partial class CharacterInfo
{
    public enum UnlockState
    {
        NotAvailable = 0,
        Unlocked = 10,
        Purchasable = 11,
        Unobtained = 12
    }
}
