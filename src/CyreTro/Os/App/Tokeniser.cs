/*
 * Splits text into word tokens. The loop tracks one token being built and the quote character
 * currently open, and emits a token at each unquoted white space and at the end of the text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CyreTro.Os.App
{
    public interface IToken
    {
        string Value { get; }
    }

    /// <summary>
    /// Splits a line into tokens at white space. A run in single or double quotes is one token,
    /// without the quotes.
    /// </summary>
    public static class Tokeniser
    {
        private class Token : IToken
        {
            private readonly string iValue;

            public Token(string aValue)
            {
                iValue = aValue;
            }

            public string Value
            {
                get { return iValue; }
            }
        }

        public static IEnumerable<IToken> Tokenise(string aText)
        {
            List<IToken> tokens = new List<IToken>();
            // Null means no token is open, so runs of white space give no empty tokens.
            StringBuilder token = null;
            char quote = '\0';

            foreach (char c in aText)
            {
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    else
                    {
                        // Inside quotes, white space and the other quote character are kept as
                        // text.
                        token.Append(c);
                    }
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (token != null)
                    {
                        tokens.Add(new Token(token.ToString()));
                        token = null;
                    }
                }
                else
                {
                    if (token == null)
                    {
                        token = new StringBuilder();
                    }

                    // A quote may start in the middle of a token and joins onto it: ab"c d"e
                    // yields the single token abc de, and "" alone yields an empty token.
                    if (c == '"' || c == '\'')
                    {
                        quote = c;
                    }
                    else
                    {
                        token.Append(c);
                    }
                }
            }

            // An unclosed quote still yields the text it gathered up to the end of the input.
            if (token != null)
            {
                tokens.Add(new Token(token.ToString()));
            }

            return tokens;
        }
    }
}
