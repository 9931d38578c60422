/*
 * Sends popups over routed RPC after wrapping the text to a configured width. Centre popups that
 * take longer than one repeat interval to read are kept per peer in a shared list. Tick, which
 * must run regularly, resends them each second until their hold time ends or the peer leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Valheim_Serverside;

// Shows popups to players using the game's own ephemeral message renderer
internal static class PlayerMessages
{
	const float RepeatSeconds = 1f;
	const float MaxHoldSeconds = 30f;

	private static float Now => Time.realtimeSinceStartup;

	// Returns the wrapped text's hold duration when held popups are in flight so that following pops can wait
	public static float Show(long target, MessageHud.MessageType type, string text)
	{
		int width = PluginConfiguration.Configuration.messageLineLength.Value;
		// Top-left messages wrap at twice the width, so a configured 40 becomes 80.
		if (type == MessageHud.MessageType.TopLeft) width *= 2;
		string wrapped = Wrap(text, width);
		ZRoutedRpc.instance.InvokeRoutedRPC(target, nameof(MessageHud.ShowMessage), (int)type, wrapped);
		if (type != MessageHud.MessageType.Center) return 0f;
		// Target 0 means everyone, so it drops every pending repeat; otherwise only that peer's
		// repeats are dropped, so an old message cannot overwrite the new one.
		s_held.RemoveAll(held => target == 0 || held.peer == target);
		float seconds = HoldSeconds(wrapped);
		if (seconds > RepeatSeconds)
		{
			float now = Now;
			// A broadcast stores one entry for each peer that is ready now, so peers who join
			// later get no repeats.
			List<long> peers = target != 0 ? new List<long> { target } : ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_uid).ToList();
			foreach (long peer in peers)
			{
				s_held.Add(new Held { peer = peer, text = wrapped, next = now + RepeatSeconds, until = now + seconds });
			}
		}
		return seconds;
	}

	public static float HoldSeconds(string wrapped)
	{
		float perLine = PluginConfiguration.Configuration.messageSecondsPerLine.Value;
		if (perLine <= 0f || string.IsNullOrWhiteSpace(wrapped)) return 0f;
		// For example, 3 lines at 2 seconds per line hold for 6 seconds, and the hold is capped at
		// 30.
		return Mathf.Min(MaxHoldSeconds, perLine * (wrapped.Count(c => c == '\n') + 1));
	}

	public static void Tick()
	{
		if (s_held.Count == 0) return;
		float now = Now;
		// The loop runs backwards so that RemoveAt does not shift entries not yet visited.
		for (int index = s_held.Count - 1; index >= 0; index--)
		{
			Held held = s_held[index];
			if (now < held.next) continue;
			if (ZNet.instance.GetPeer(held.peer) == null)
			{
				s_held.RemoveAt(index);
				continue;
			}
			ZRoutedRpc.instance.InvokeRoutedRPC(held.peer, nameof(MessageHud.ShowMessage), (int)MessageHud.MessageType.Center, held.text);
			// Stepping from the scheduled time keeps a steady rhythm, and taking now after a stall
			// prevents a burst of catch-up sends.
			held.next = Mathf.Max(held.next + RepeatSeconds, now);
			if (held.next >= held.until) s_held.RemoveAt(index);
		}
	}

	// Wraps to a set width at word boundaries, keeping the author's \n as paragraph breaks
	public static string Wrap(string text, int width)
	{
		// Text without line breaks that already fits is returned unchanged, as is any text when
		// the width is not positive.
		if (width <= 0 || string.IsNullOrEmpty(text) || (text.Length <= width && text.IndexOf('\n') < 0)) return text;
		StringBuilder builder = new StringBuilder(text.Length + 8);
		string[] paragraphs = text.Replace("\r\n", "\n").Split('\n');
		for (int p = 0; p < paragraphs.Length; p++)
		{
			if (p > 0) builder.Append('\n');
			int column = 0;
			foreach (string word in paragraphs[p].Split(' '))
			{
				if (word.Length == 0) continue;
				// The 1 counts the separating space; with width 10 and column 6, a 4-letter word
				// gives 11, so it starts a new line.
				if (column > 0 && column + 1 + word.Length > width)
				{
					builder.Append('\n');
					column = 0;
				}
				else if (column > 0)
				{
					builder.Append(' ');
					column++;
				}
				builder.Append(word); // a word longer than the width isn't split
				column += word.Length;
			}
		}
		return builder.ToString();
	}

	// Resolves \n and \uXXXX escapes that config files can't contain when written inside quotes
	public static string Unescape(string text)
	{
		if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text;
		StringBuilder builder = new StringBuilder(text.Length);
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c == '\\' && i + 1 < text.Length)
			{
				char n = text[i + 1];
				if (n == 'n')
				{
					builder.Append('\n');
					i++;
					continue;
				}
				if (n == '\\')
				{
					builder.Append('\\');
					i++;
					continue;
				}
				// This needs four characters after the u; if they aren't hex, the backslash is
				// kept literally.
				if (n == 'u' && i + 6 <= text.Length && int.TryParse(text.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
				{
					builder.Append((char)code);
					// Together with the loop increment, this passes the backslash, the u and the
					// four digits.
					i += 5;
					continue;
				}
			}
			builder.Append(c);
		}
		return builder.ToString();
	}

	private static readonly List<Held> s_held = new List<Held>();

	private class Held
	{
		public long peer;
		public string text;
		public float next;
		public float until;
	}
}
