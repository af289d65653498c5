/*
 * Marker component on character models: enabled on the player's own model, disabled or removed on
 * display and vehicle copies. The models carry no settings for it here, so it holds none.
 */
using UnityEngine;

public class Exploder : MonoBehaviour
{
}
