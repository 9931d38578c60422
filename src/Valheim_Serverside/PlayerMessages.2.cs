/*
 * Wraps messages to the configured line length and sends them through the ShowMessage RPC to one
 * peer, where target 0 stands for every ready peer. Centre messages held longer than one second go
 * into a shared list, and Tick, called repeatedly, resends each one once a second until its hold
 * ends or the peer leaves. Unescape expands escapes in configured text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Valheim_Serverside;

internal static class PlayerMessages
{
	public static float Show(long target, MessageHud.MessageType type, string text)
	{
		int width = PluginConfiguration.Configuration.messageLineLength.Value;
		// Top-left messages get twice the configured width, e.g. 40 becomes 80 columns.
		if (type == MessageHud.MessageType.TopLeft)
			width *= 2;
		string wrapped = Wrap(text, width);
		ZRoutedRpc.instance.InvokeRoutedRPC(target, "ShowMessage", (int)type, wrapped);
		if (type != MessageHud.MessageType.Center)
			return 0f;

		// A new centre message replaces any held one for the same peer, and a broadcast clears
		// every held entry.
		s_held.RemoveAll(held => target == 0 || held.peer == target);

		float seconds = HoldSeconds(wrapped);
		// Only holds longer than one repeat are stored; a 6 s hold is resent at 1, 2, 3, 4 and 5
		// s.
		if (seconds > RepeatSeconds)
		{
			float now = Now;
			List<long> peers = target != 0
				? new() { target }
				: ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_uid).ToList();
			foreach (long peer in peers)
				s_held.Add(new() { peer = peer, text = wrapped, next = now + RepeatSeconds, until = now + seconds });
		}
		return seconds;
	}

	public static float HoldSeconds(string wrapped)
	{
		float perLine = PluginConfiguration.Configuration.messageSecondsPerLine.Value;
		if (perLine <= 0f || string.IsNullOrWhiteSpace(wrapped)) return 0f;
		// Time grows with the line count and is capped at 30, e.g. 2 s per line times 20 lines
		// gives 30, not 40.
		return Mathf.Min(MaxHoldSeconds, perLine * (wrapped.Count(c => c == '\n') + 1));
	}

	public static void Tick()
	{
		if (s_held.Count == 0) return;
		float now = Now;
		// Walking backwards lets RemoveAt drop entries without skipping the next one.
		for (int i = s_held.Count - 1; i >= 0; --i)
		{
			Held held = s_held[i];
			if (now < held.next) continue;
			if (ZNet.instance.GetPeer(held.peer) == null)
			{
				s_held.RemoveAt(i);
				continue;
			}
			ZRoutedRpc.instance.InvokeRoutedRPC(held.peer, "ShowMessage", (int)MessageHud.MessageType.Center,
				held.text);
			// If Tick ran late, next moves to now, so it does not fire a burst of catch-up sends.
			held.next = Mathf.Max(held.next + RepeatSeconds, now);
			if (held.next >= held.until)
				s_held.RemoveAt(i);
		}
	}

	public static string Wrap(string text, int width)
	{
		if (width <= 0 || string.IsNullOrEmpty(text) || (text.Length <= width && text.IndexOf('\n') < 0))
			return text;
		StringBuilder sb = new(text.Length + 8);
		string[] lines = text.Replace("\r\n", "\n").Split('\n');
		for (int i = 0; i < lines.Length; ++i)
		{
			if (i > 0) sb.Append('\n');
			int column = 0;
			foreach (string word in lines[i].Split(' '))
			{
				if (word.Length == 0) continue;
				// A word longer than width still sits unsplit on its own line; empty pieces from
				// repeated spaces are dropped.
				if (column > 0 && column + 1 + word.Length > width)
				{
					sb.Append('\n');
					column = 0;
				}
				else if (column > 0)
				{
					sb.Append(' ');
					column += 1;
				}
				sb.Append(word);
				column += word.Length;
			}
		}
		return sb.ToString();
	}

	// Expands the escape sequences `\n`, `\\` and `\uXXXX`.
	public static string Unescape(string text)
	{
		if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0)
			return text;

		StringBuilder sb = new(text.Length);
		for (int i = 0; i < text.Length; ++i)
		{
			char c = text[i];
			if (c == '\\' && i + 1 < text.Length)
			{
				char next = text[i + 1];
				if (next == 'n') { sb.Append('\n'); ++i; continue; }
				if (next == '\\') { sb.Append('\\'); ++i; continue; }
				if (next == 'u' && i + 6 <= text.Length &&
				    int.TryParse(text.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier,
					    CultureInfo.InvariantCulture, out int code))
				{
					sb.Append((char)code);
					i += 5;
					continue;
				}
			}
			sb.Append(c);
		}
		return sb.ToString();
	}

	private static float Now => Time.realtimeSinceStartup;

	private const float RepeatSeconds = 1f;
	private const float MaxHoldSeconds = 30f;

	private class Held
	{
		public long peer;
		public string text;
		public float next;
		public float until;
	}

	private static readonly List<Held> s_held = new();
}
