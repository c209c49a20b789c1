/*
 * Splits an admin command line into a lowercase verb and its arguments, with double quotes
 * grouping words, and holds the code and text of a reply. TryId recognises arguments written as
 * "@" followed by an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Splatform;
using UnityEngine;

namespace Elralix.Admin
{
    /// <summary>
    /// Разобранная админ-команда: глагол в нижнем регистре и аргументы.
    /// </summary>
    public sealed class AdminCommand
    {
        public string Verb = "";
        public readonly List<string> Args = new List<string>();

        /// <summary>Все аргументы одной строкой через пробел.</summary>
        public string Argument => string.Join(" ", Args);

        /// <summary>
        /// Первый кусок строки — глагол, остальные — аргументы.
        /// </summary>
        public static AdminCommand Parse(string text)
        {
            var cmd = new AdminCommand();
            List<string> tokens = Tokens(text);
            if (tokens.Count == 0) return cmd;
            // Only the verb is lowercased; arguments keep their case.
            cmd.Verb = tokens[0].ToLowerInvariant();
            cmd.Args.AddRange(tokens.GetRange(1, tokens.Count - 1));
            return cmd;
        }

        /// <summary>
        /// Куски строки по пробелам; внутри двойных кавычек пробелы сохраняются, сами кавычки
        /// не попадают в кусок, а пара пустых кавычек даёт пустой кусок.
        /// </summary>
        public static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, started = false;
            // A quote toggles grouping anywhere in a piece, so a"b c"d gives the single piece "ab
            // cd". An unclosed quote keeps the rest of the line as one piece, spaces included.
            foreach (char c in text ?? "")
            {
                // Marking the piece as started on a quote is what lets "" alone produce an empty
                // piece: ping "Big Boss" "" gives ping, Big Boss and an empty string.
                if (c == '"') { quoted = !quoted; started = true; continue; }
                if (!quoted && char.IsWhiteSpace(c)) { if (started) { tokens.Add(current.ToString()); current.Clear(); started = false; } continue; }
                current.Append(c);
                started = true;
            }
            if (started) tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>Аргумент вида «@id» даёт id; иначе — false.</summary>
        public static bool TryId(string argument, out string id)
        {
            string a = (argument ?? "").Trim();
            // Spaces after "@" are trimmed: "@ 42" gives 42, while "@" or "@ " gives no id and
            // false.
            id = a.Length > 1 && a[0] == '@' ? a.Substring(1).Trim() : null;
            if (id == "") id = null;
            return id != null;
        }
    }

    /// <summary>Ответ на админ-команду: код и текст.</summary>
    public sealed class AdminReply
    {
        public readonly int Code;
        public readonly string Text;

        /// <summary>
        /// Null text becomes an empty string.
        /// </summary>
        public AdminReply(int code, string text) { Code = code; Text = text ?? ""; }
    }

}
