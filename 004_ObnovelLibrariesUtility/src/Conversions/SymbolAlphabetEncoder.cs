using System;
using System.Linq;

namespace Obnovel.Libraries.Utility.Conversions
{
    /// <summary>
    /// Writes numbers in base N, N being the alphabet length; the symbol at index k is digit k, so
    /// the first symbol is zero.
    /// </summary>
    public class SymbolAlphabetEncoder
    {
        private readonly char[] m_symbols = null;

        public SymbolAlphabetEncoder(char[] i_symbolAlphabet)
        {
            this.m_symbols = i_symbolAlphabet;
        }

        public SymbolAlphabetEncoder(string i_symbolAlphabet)
            : this (i_symbolAlphabet.ToCharArray())
        { }

        private int AlphabetSize { get => this.m_symbols.Length; }
        private bool IsAlphabetInvertible 
            => this.m_symbols
                .GroupBy(s=>s)
                .All(sg=>sg.Count()==1);
        
        /// <summary>
        /// Encodes the absolute value of a number with the symbols of the alphabet.
        /// </summary>
        /// <param name="i_value">A positive or negative number.</param>
        /// <param name="i_minimumLength">A minimum length of the returned string.</param>
        /// <returns>An encoded string.</returns>
        public string Encode(long i_value, int i_minimumLength = 0)
        {
            // Downscale the number.
            int decodedLength = 1;
            // The size check stops an endless loop for a one-symbol alphabet, which always yields
            // one symbol. An empty alphabet throws DivideByZeroException; Math.Abs throws for
            // long.MinValue.
            for (long rest = Math.Abs(i_value) / this.AlphabetSize; this.AlphabetSize > 1 && rest > 0; rest /= this.AlphabetSize)
            {
                decodedLength++;
            }

            long[] decoded = new long[decodedLength];
            long remInt = Math.Abs(i_value);
            // Digits come least significant first, hence the reverse below: with "abc", 5 gives
            // 2,1 and then "bc".
            for(int i = 0; i< decodedLength; i++)
            {
                decoded[i] = remInt % this.AlphabetSize;
                remInt /= this.AlphabetSize;
            }

            // Map the decoded values to symbols.
            string encodedString = new string(
                decoded
                    .Select(d=>this.m_symbols[d]) // Replace the integer with the symbol.
                    .Reverse() // Reverse the obtained direction
                    .ToArray()); // Obtain a string from a char array.

            return this.Pad(encodedString, i_minimumLength);
        }

        public long Decode(string i_encodedString)
        {
            // Repeated symbols would make a digit ambiguous.
            if( !this.IsAlphabetInvertible )
            {
                throw new InvalidOperationException("The string cannot be decoded: the alphabet is not invertible.");
            }
            long ret = 0;
            long weight = 1;
            for (int i = 0; i < i_encodedString.Length; i++)
            {
                // Iterate from the last symbol to the first one.
                char currChar = i_encodedString[i_encodedString.Length-1-i];
                // Check that the current symbol is in the alphabet:
                if (!this.m_symbols.Any(s=>s==currChar))
                {
                    throw new InvalidOperationException($"The string '{i_encodedString}' contains the symbol '{currChar}' which does not appear in the provided alphabet.");
                }
                int currIntVal = this.m_symbols.ToList().FindIndex(s=>s==currChar);
                // Position i from the right weighs AlphabetSize^i, an integer power: "bc" is
                // 2 + 1*3 = 5. An empty string decodes to 0.
                ret += currIntVal * weight;
                weight *= this.AlphabetSize;
            }
            return ret;
        }

        public string Pad(string i_encodedString, int i_minimumLength)
        {
            int toAdd = i_minimumLength - i_encodedString.Length;
            if (toAdd < 0)
            {
                toAdd = 0; // No back-ening.
            }
            // Leading zero digits keep the value: "bc" padded to 4 is "aabc".
            return new string(m_symbols[0], toAdd) + i_encodedString; // Add the 'zeroes' at the beginning.
        }
    }
}
