using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Garletor.Tools.Chainer;
using Garletor.Tools.Chainer.Customisation;
using Microsoft.Win32;

namespace Garletor.Tools.Common
{
    /// <summary>
    /// Text from a suite with named tokens. Expand replaces each [Name] that this string defines
    /// with its value's text; any other [...] stays as written.
    /// </summary>
    public class TokenString
    {
        private static readonly Regex Token = new Regex(@"\[([^\[\]]+)\]");
        private readonly string text;
        private readonly IDictionary<string, IReplacement> replacements = new Dictionary<string, IReplacement>();

        public TokenString(string text)
        {
            this.text = text ?? throw new ArgumentNullException(nameof(text));
        }

        /// <summary>The source of a token's value.</summary>
        public interface IReplacement
        {
            string Value { get; }
        }

        /// <summary>An item of the suite's data store.</summary>
        public class DataRefReplacement : IReplacement
        {
            private readonly string item;

            public DataRefReplacement(string item)
            {
                this.item = item;
            }

            /// <summary>The suite's data store, set when the suite is loaded.</summary>
            public static SymbolTable Store { get; set; }

            public string Value => "" + Store[item];

            public override string ToString() => "data item " + item;
        }

        /// <summary>An environment variable; an undefined one reads as empty.</summary>
        public class EnvVarReplacement : IReplacement
        {
            private readonly string variable;

            public EnvVarReplacement(string variable)
            {
                this.variable = variable;
            }

            public string Value => Environment.GetEnvironmentVariable(variable) ?? "";

            public override string ToString() => "environment variable " + variable;
        }

        /// <summary>
        /// A registry value, given by its full key path and value name, such as
        /// HKEY_CURRENT_USER\Software\Foo\InstallDir; a missing one reads as empty.
        /// </summary>
        public class RegistryReplacement : IReplacement
        {
            private readonly string path;

            public RegistryReplacement(string path)
            {
                this.path = path;
            }

            public string Value
            {
                get
                {
                    int split = path.LastIndexOf('\\');
                    return "" + Registry.GetValue(path.Substring(0, split), path.Substring(split + 1), "");
                }
            }

            public override string ToString() => "registry value " + path;
        }

        /// <summary>The result of an expression, evaluated at each expansion.</summary>
        public class ExpressionReplacement<T> : IReplacement
        {
            private readonly Expression<T> expression;

            public ExpressionReplacement(Expression<T> expression)
            {
                this.expression = expression;
            }

            public string Value => "" + expression.Evaluate();

            public override string ToString() => "expression " + expression;
        }

        public bool IsEmpty => text.Length == 0;

        public bool IsBlank => text.Trim().Length == 0;

        public bool HasReplacement(string name)
        {
            return replacements.ContainsKey(name);
        }

        public void Add(string name, IReplacement replacement)
        {
            replacements.Add(name, replacement);
        }

        public string Expand()
        {
            return Token.Replace(text, match =>
                replacements.TryGetValue(match.Groups[1].Value, out IReplacement replacement) ? replacement.Value : match.Value);
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(text);
            foreach (KeyValuePair<string, IReplacement> pair in replacements)
            {
                s.AppendFormat(" [{0}: {1}]", pair.Key, pair.Value);
            }
            return s.ToString();
        }
    }
}
