/*
 * Stand-in for the game's data versions: the version an item's saved data is written at.
 */
public static class Version
{
    public enum Item { Current = 108 }
}
