/*
 * Internal delegate type that maps a Language value to a string.
 */
namespace Localization {
	internal delegate string GetString (Language l);
}
