/*
 * Health rules, saved by number.
 */
public static class Health_REF
{
    public enum HealthModes
    {
        Restrictive
    }
}
