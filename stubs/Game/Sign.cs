/*
 * Stand-in for the game's sign, whose text is kept in its ZDO (ZDOVars.s_text).
 */
using UnityEngine;

public class Sign : MonoBehaviour
{
}
