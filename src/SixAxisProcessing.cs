/*
 * Movement input schemes, saved by number (GamePad: 0 walks or runs by drag distance with a
 * following centre, 1 always runs with a following centre, 2 always runs from a fixed centre).
 */
public static class SixAxisProcessing
{
    public enum ControlSchemes
    {
        Analog,
        Rolling,
        Fixed
    }
}
