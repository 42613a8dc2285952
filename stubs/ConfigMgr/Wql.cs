// Stand-in for the Configuration Manager site server (not the real one): reads the WQL that
// BELBELIO sends. SELECT * or a list of names FROM one class, an optional WHERE with =, LIKE,
// NOT LIKE, IN (...), AND, OR, NOT and parentheses, and an optional ORDER BY one property.
// Strings take single or double quotes with backslash escapes; names may be Class.Property.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    internal sealed class Wql_Query
    {
        public string Class_Name;
        /// <summary>The selected property names; null for *.</summary>
        public List<string> Selected;
        public Func<Dictionary<string, string>, bool> Where;
        public string Order_By;
    }

    internal sealed class Wql_Parser
    {
        private const char Word = 'w', Text = 's', Number = 'n', Symbol = 'p';
        private readonly List<(char Kind, string Value)> Tokens = new List<(char Kind, string Value)>();
        private readonly List<string> Qualifiers = new List<string>();
        private int Position;

        private Wql_Parser(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    StringBuilder value = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length) throw new SmsException("Unterminated string in query.");
                        char d = text[i++];
                        if (d == c) break;
                        if (d == '\\')
                        {
                            if (i >= text.Length) throw new SmsException("Unterminated string in query.");
                            d = text[i++];
                        }
                        value.Append(d);
                    }
                    Tokens.Add((Text, value.ToString()));
                }
                else if (char.IsDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    int start = i++;
                    while (i < text.Length && char.IsDigit(text[i])) i++;
                    Tokens.Add((Number, text.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    Tokens.Add((Word, text.Substring(start, i - start)));
                }
                else if ("(),*=.".IndexOf(c) >= 0)
                {
                    Tokens.Add((Symbol, c.ToString()));
                    i++;
                }
                else
                {
                    // Characters such as <, > and ! throw in this stub, unlike WQL, which also
                    // compares with <, >, <=, >=, <> and !=.
                    throw new SmsException($"Unexpected character '{c}' in query.");
                }
            }
        }

        public static Wql_Query Parse(string text)
        {
            Wql_Parser parser = new Wql_Parser(text ?? "");
            Wql_Query query = new Wql_Query();
            parser.Expect_Word("SELECT");
            if (!parser.Accept(Symbol, "*"))
            {
                query.Selected = new List<string>();
                do
                {
                    query.Selected.Add(parser.Parse_Name());
                }
                while (parser.Accept(Symbol, ","));
            }
            parser.Expect_Word("FROM");
            query.Class_Name = parser.Next(Word);
            if (parser.Accept(Word, "WHERE"))
            {
                query.Where = parser.Parse_Or();
            }
            if (parser.Accept(Word, "ORDER"))
            {
                parser.Expect_Word("BY");
                query.Order_By = parser.Parse_Name();
            }
            // A JOIN after the class throws here as an unexpected word, unlike the WQL of a real
            // site, which accepts joins such as those in many collection query rules.
            parser.Expect_End();
            // Class.Property names may only name the class that the query reads.
            if (parser.Qualifiers.Any(q => !string.Equals(q, query.Class_Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SmsException("The query names a class that it does not read.");
            }
            return query;
        }

        /// <summary>
        /// Reads an instance path such as SMS_Collection.CollectionID='PS100010'.
        /// </summary>
        public static (string Class_Name, string Property, string Value) Parse_Path(string path)
        {
            Wql_Parser parser = new Wql_Parser(path ?? "");
            string class_Name = parser.Next(Word);
            parser.Expect(Symbol, ".");
            string property = parser.Next(Word);
            parser.Expect(Symbol, "=");
            string value = parser.Parse_Value();
            parser.Expect_End();
            return (class_Name, property, value);
        }

        private Func<Dictionary<string, string>, bool> Parse_Or()
        {
            Func<Dictionary<string, string>, bool> left = Parse_And();
            while (Accept(Word, "OR"))
            {
                Func<Dictionary<string, string>, bool> first = left, second = Parse_And();
                left = p => first(p) || second(p);
            }
            return left;
        }

        private Func<Dictionary<string, string>, bool> Parse_And()
        {
            Func<Dictionary<string, string>, bool> left = Parse_Not();
            while (Accept(Word, "AND"))
            {
                Func<Dictionary<string, string>, bool> first = left, second = Parse_Not();
                left = p => first(p) && second(p);
            }
            return left;
        }

        private Func<Dictionary<string, string>, bool> Parse_Not()
        {
            if (Accept(Word, "NOT"))
            {
                Func<Dictionary<string, string>, bool> inner = Parse_Not();
                return p => !inner(p);
            }
            if (Accept(Symbol, "("))
            {
                Func<Dictionary<string, string>, bool> inner = Parse_Or();
                Expect(Symbol, ")");
                return inner;
            }
            return Parse_Comparison();
        }

        private Func<Dictionary<string, string>, bool> Parse_Comparison()
        {
            string name = Parse_Name();
            if (Accept(Symbol, "="))
            {
                string value = Parse_Value();
                return p => Same(Read(p, name), value);
            }
            if (Accept(Word, "IN"))
            {
                Expect(Symbol, "(");
                List<string> values = new List<string>();
                do
                {
                    values.Add(Parse_Value());
                }
                while (Accept(Symbol, ","));
                Expect(Symbol, ")");
                return p => values.Any(v => Same(Read(p, name), v));
            }
            bool negated = Accept(Word, "NOT");
            // A test such as IS NULL throws here as a missing LIKE, unlike WQL, which has IS NULL
            // and IS NOT NULL.
            Expect_Word("LIKE");
            Regex pattern = Like_Pattern(Next(Text));
            return p => Read(p, name) is string v && pattern.IsMatch(v) != negated;
        }

        /// <summary>
        /// Reads Property or Class.Property and gives the property name.
        /// </summary>
        private string Parse_Name()
        {
            string name = Next(Word);
            if (Accept(Symbol, "."))
            {
                Qualifiers.Add(name);
                name = Next(Word);
            }
            return name;
        }

        private string Parse_Value()
        {
            if (Position < Tokens.Count && (Tokens[Position].Kind == Text || Tokens[Position].Kind == Number))
            {
                return Tokens[Position++].Value;
            }
            throw new SmsException("Expected a string or a number in query.");
        }

        private static string Read(Dictionary<string, string> properties, string name)
        {
            return properties.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>
        /// Strings compare ignoring case; numbers compare by value, so 2 matches "02".
        /// </summary>
        internal static bool Same(string left, string right)
        {
            if (left == null || right == null) return false;
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            return decimal.TryParse(left, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal a)
                && decimal.TryParse(right, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal b)
                && a == b;
        }

        /// <summary>
        /// % stands for any run of characters and _ for any one character.
        /// </summary>
        private static Regex Like_Pattern(string like)
        {
            StringBuilder pattern = new StringBuilder("^");
            foreach (char c in like)
            {
                // Only % and _ are wildcards in this stub, and [ and ] match themselves, unlike
                // WQL's LIKE, where brackets enclose a set or range of characters.
                pattern.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            }
            return new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private bool Accept(char kind, string value)
        {
            if (Position < Tokens.Count && Tokens[Position].Kind == kind && string.Equals(Tokens[Position].Value, value, StringComparison.OrdinalIgnoreCase))
            {
                Position++;
                return true;
            }
            return false;
        }

        private void Expect(char kind, string value)
        {
            if (!Accept(kind, value)) throw new SmsException($"Expected '{value}' in query.");
        }

        private void Expect_Word(string word) => Expect(Word, word);

        private void Expect_End()
        {
            if (Position != Tokens.Count) throw new SmsException($"Unexpected '{Tokens[Position].Value}' in query.");
        }

        private string Next(char kind)
        {
            if (Position < Tokens.Count && Tokens[Position].Kind == kind)
            {
                return Tokens[Position++].Value;
            }
            throw new SmsException(kind == Word ? "Expected a name in query." : "Expected a string in query.");
        }
    }
}
