/*
 * Stand-in for the game's status effect, the base of the effects items and foods give.
 */
public class StatusEffect
{
    public string m_name = "";
}
