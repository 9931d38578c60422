/*
 * Stand-in for the game's recipe: the item it makes, whether it is on, and the station it needs.
 */
public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
}
