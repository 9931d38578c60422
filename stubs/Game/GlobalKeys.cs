/*
 * Stand-in for the game's named global keys.
 */
public enum GlobalKeys { DungeonBuild }
