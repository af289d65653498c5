/*
 * An object coloured by the current theme; ThemeManager sets BaseTheme on every subscriber.
 */
public interface IHaveTheme
{
	string BaseTheme { get; set; }
}
