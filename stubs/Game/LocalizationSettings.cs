/*
 * Stand-in for the game's list of localization files, loaded from its resources as
 * "LocalizationSettings": here one file with the item names of the catalogue in two languages.
 */
using System.Collections.Generic;
using UnityEngine;

public class LocalizationSettings : Object
{
    public List<TextAsset> Localizations = new();

    static LocalizationSettings() => Resources.s_assets["LocalizationSettings"] = new LocalizationSettings
    {
        Localizations = { new TextAsset("key,English,German\nitem_stone,Stone,Stein\nitem_wood,Wood,Holz\nitem_coins,Coins,Münzen\n") },
    };
}
