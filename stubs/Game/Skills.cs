/*
 * Stand-in for the game's skills: here only the skill types a hit names.
 */
public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting }
}
