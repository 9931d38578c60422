/*
 * Stand-in for the game's Player, a player's character: a Character with the player's name in its ZDO.
 */
public class Player : Character
{
    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0;
    public string GetPlayerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName) : "";
}
