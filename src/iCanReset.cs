/*
 * A component that returns to its starting state when its object goes back to the asset pool.
 */
public interface iCanReset
{
    void Reset();
}
