/*
 * Stand-in for the game's localization: the texts of one language by key, read from the
 * localization files (LocalizationSettings's text assets, CSV with a column per language), and
 * Localize, which turns each "$key" of a text into that text ("[key]" when there is none).
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    Dictionary<string, string> m_translations = new();

    Localization()
    {
        foreach (var csv in Resources.Load<LocalizationSettings>("LocalizationSettings").Localizations) LoadCSV(csv, "English");
    }

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");

    /// <summary>Adds the file's texts in the language; its first line names the languages of the columns after the key.</summary>
    public bool LoadCSV(TextAsset file, string language)
    {
        var lines = file.text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int column = Array.IndexOf(lines[0].Split(','), language);
        if (column < 1) return false;
        foreach (var line in lines[1..])
        {
            var cells = line.Split(',');
            if (column < cells.Length && cells[column].Length > 0) m_translations[cells[0]] = cells[column];
        }
        return true;
    }
}
