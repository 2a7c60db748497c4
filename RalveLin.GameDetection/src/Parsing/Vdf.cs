/*
 * Turns KeyValues text into a tree of nodes. NextToken scans one token at a time, skipping
 * whitespace, a byte-order mark and // comments, while Parse keeps a stack of open maps and pairs
 * each key token with either the value token after it or a following { block. Children keep
 * document order and duplicate keys, and lookup returns the first case-insensitive match.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RalveLin.GameDetection.Parsing;

/// <summary>
/// Minimal reader for Steam's KeyValues ("VDF") text files.
///
/// Handles nested <c>{ }</c> maps, quoted and unquoted tokens, <c>//</c> comments.
/// Keys are compared case-insensitively.
/// </summary>
public static class Vdf
{
    public static VdfNode Parse(string text)
    {
        var root = new VdfNode();
        // The root sits at the bottom of the stack and is never popped, so the top of the stack is
        // always the map that new entries go into.
        var stack = new Stack<VdfNode>();
        stack.Push(root);
        int i = 0;
        // Holds a key token still waiting for its value; null means the next plain token starts a
        // new pair.
        string? pendingKey = null;
        while (true)
        {
            string? token = NextToken(text, ref i, out bool quoted);
            if (token is null)
            {
                break;
            }

            // Only unquoted braces open or close maps; a quoted "{" is ordinary text.
            if (!quoted && token == "{")
            {
                var child = new VdfNode();
                // A { with no key before it gets an empty-string key, e.g. a file that starts with
                // { adds one nameless child map to root.
                stack.Peek().Children.Add(new KeyValuePair<string, VdfNode>(pendingKey ?? string.Empty, child));
                stack.Push(child);
                pendingKey = null;
            }
            else if (!quoted && token == "}")
            {
                // Unmatched closing braces are ignored instead of popping the root.
                if (stack.Count > 1)
                {
                    stack.Pop();
                }

                // A key still waiting when its map closes is dropped.
                pendingKey = null;
            }
            else if (!quoted && token.StartsWith("[", StringComparison.Ordinal))
            {
                // [$WINDOWS]-style conditional markers are skipped.
                continue;
            }
            else if (pendingKey is null)
            {
                // For tokens "a" "b" "c" "{" the first two form the pair a=b, then "c" becomes the
                // key of the map that follows.
                pendingKey = token;
            }
            else
            {
                // A value becomes a leaf node: Value set, no children.
                stack.Peek().Children.Add(new KeyValuePair<string, VdfNode>(pendingKey, new VdfNode { Value = token }));
                pendingKey = null;
            }
        }

        return root;
    }

    /// <summary>
    /// Returns null at end of input; quoted tells Parse whether the token came from "..." so it can
    /// tell literal braces from structural ones.
    /// </summary>
    private static string? NextToken(string s, ref int i, out bool quoted)
    {
        quoted = false;
        // skip whitespace and // comments
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c) || c == '\uFEFF')
            {
                i++;
                continue;
            }

            // The comment runs to the newline, which the next pass skips as whitespace.
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n')
                {
                    i++;
                }

                continue;
            }

            break;
        }

        if (i >= s.Length)
        {
            return null;
        }

        char ch = s[i];
        // Braces are single-character tokens even when attached to text, so "a{" yields "a" and
        // then "{".
        if (ch == '{' || ch == '}')
        {
            i++;
            return ch.ToString();
        }

        var sb = new StringBuilder();
        if (ch == '"')
        {
            quoted = true;
            i++;
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char esc = s[i + 1];
                    switch (esc)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        // Unknown escapes keep their backslash, so an unescaped path like C:\Games
                        // keeps \G intact.
                        default: sb.Append('\\').Append(esc); break;
                    }

                    i += 2;
                    continue;
                }

                sb.Append(s[i++]);
            }

            // If the string is unterminated, i moves past the end and the next call returns null.
            i++; // closing quote
        }
        else
        {
            // Unquoted tokens end at whitespace, a brace or a quote.
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '{' && s[i] != '}' && s[i] != '"')
            {
                sb.Append(s[i++]);
            }
        }

        return sb.ToString();
    }
}

public sealed class VdfNode
{
    public string? Value { get; set; }

    public List<KeyValuePair<string, VdfNode>> Children { get; } = new();

    /// <summary>
    /// Linear scan; returns the first child whose key matches ignoring case, or null if none does.
    /// </summary>
    public VdfNode? this[string key]
    {
        get
        {
            foreach (var child in Children)
            {
                if (string.Equals(child.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return child.Value;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Null when the key is missing or names a map, since maps have no Value.
    /// </summary>
    public string? GetString(string key) => this[key]?.Value;
}
