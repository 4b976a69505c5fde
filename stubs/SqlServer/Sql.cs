// Part of the SQL Server stand-in: turns the T-SQL that SolviLix sends into MariaDB SQL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    static class Sql
    {
        public const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly string[] Months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

        public static string Translate(string s)
        {
            s = Regex.Replace(s, @"\bwith\s*\(\s*nolock\s*\)", "", Options);
            s = Regex.Replace(s, @"\.dbo\.", ".", Options);
            s = Regex.Replace(s, @"\bisnull\s*\(", "ifnull(", Options);
            s = Regex.Replace(s, @"\bsmalldatetime\b", "datetime", Options);
            s = Regex.Replace(s, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)", "int auto_increment primary key", Options);
            s = Regex.Replace(s, @"@@trancount\b", "@@in_transaction", Options);
            s = Regex.Replace(s, @"\bmaster\.sysdatabases\b", "(select schema_name name from information_schema.schemata) sysdatabases", Options);
            s = Regex.Replace(s, @"\[?(\w+)\]?\.INFORMATION_SCHEMA\.TABLES\b", "(select * from information_schema.tables where table_schema = '$1') tables", Options);
            s = Regex.Replace(s, @"'(\d\d)-([a-z]{3})-(\d{4})'", m => string.Format("'{0}-{1:00}-{2}'", m.Groups[3], Array.IndexOf(Months, m.Groups[2].Value.ToLower()) + 1, m.Groups[1]), Options);
            // convert(type, expression) becomes convert(expression, type).
            s = Call(s, "convert", inner =>
            {
                int comma = TopLevel(inner, ",", 0);
                return "convert(" + inner.Substring(comma + 1) + ", " + inner.Substring(0, comma) + ")";
            });
            // cast(expression as int) truncates, as SQL Server does.
            s = Call(s, "cast", inner => Regex.Replace("cast(" + inner + ")", @"^cast\((.*)\s+as\s+int\s*\)$", "truncate($1, 0)", Options));
            Match m = Regex.Match(s, @"^\s*select\s+(distinct\s+)?top\s*\(?\s*(\d+)\s*\)?", Options);
            if (m.Success)
                s = "select " + m.Groups[1].Value + s.Substring(m.Length) + " limit " + m.Groups[2].Value;
            // select ... into T from ... becomes create table T as select ... from ...
            int into = Regex.IsMatch(s, @"^\s*select\b", Options) ? TopLevel(s, "into", 0) : -1;
            if (into > 0)
            {
                int from = TopLevel(s, "from", into);
                s = "create table " + s.Substring(into + 4, from - into - 4).Trim() + " as " + s.Substring(0, into) + s.Substring(from);
            }
            // update a set ... from T a joins where ... becomes update T a joins set ... where ...
            m = Regex.Match(s, @"^\s*update\s+(\w+)\s+set\s", Options);
            int source = m.Success ? TopLevel(s, "from", m.Length) : -1;
            if (source > 0)
            {
                int where = TopLevel(s, "where", source);
                string tables = where < 0 ? s.Substring(source + 4) : s.Substring(source + 4, where - source - 4);
                // A column set without its table is the updated table's, as in SQL Server.
                IEnumerable<string> sets = Split(s.Substring(m.Length, source - m.Length), ',').Select(set => Regex.Replace(set, @"^\s*(\w+)\s*=", m.Groups[1].Value + ".$1 ="));
                s = "update " + tables + " set " + string.Join(",", sets) + (where < 0 ? "" : " " + s.Substring(where));
            }
            return s;
        }

        // Rewrites each call name(...) by what rewrite makes of the text between its parentheses.
        static string Call(string s, string name, Func<string, string> rewrite)
        {
            foreach (Match m in Regex.Matches(s, @"\b" + name + @"\s*\(", Options).Reverse())
            {
                int close = Close(s, m.Index + m.Length - 1);
                s = s.Substring(0, m.Index) + rewrite(s.Substring(m.Index + m.Length, close - m.Index - m.Length)) + s.Substring(close + 1);
            }
            return s;
        }

        // The index of the parenthesis that closes the one at open.
        public static int Close(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '\'' && (i = s.IndexOf('\'', i + 1)) < 0) return -1;
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && --depth == 0) return i;
            }
            return -1;
        }

        // The first place from start where word stands outside parentheses and quotes, or -1.
        public static int TopLevel(string s, string word, int start)
        {
            int depth = 0;
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] == '\'' && (i = s.IndexOf('\'', i + 1)) < 0) return -1;
                if (s[i] == '(') depth++;
                else if (s[i] == ')') depth--;
                else if (depth == 0 && string.Compare(s, i, word, 0, word.Length, true) == 0
                    && (!char.IsLetterOrDigit(word[0]) || ((i == 0 || !IsWord(s[i - 1])) && (i + word.Length == s.Length || !IsWord(s[i + word.Length])))))
                    return i;
            }
            return -1;
        }

        static bool IsWord(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '@';
        }

        // Splits at each separator that stands outside parentheses and quotes.
        public static IEnumerable<string> Split(string s, char separator)
        {
            string text = separator.ToString();
            for (int at; (at = TopLevel(s, text, 0)) >= 0; s = s.Substring(at + 1))
                yield return s.Substring(0, at);
            yield return s;
        }
    }
}
