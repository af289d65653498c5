/*
 * Something the generator switches on or off over several frames; DoToggle yields once per step.
 */
using System.Collections;

public interface IToggle
{
    IEnumerator DoToggle();
}
