/*
 * Encodes a DateTime as alphabet symbols by passing the base encoder the whole seconds elapsed
 * since a reference instant. Decoding adds the decoded seconds back to that reference, so the
 * encoding and decoding instances need the same reference.
 */
using System;

namespace Obnovel.Libraries.Utility.Conversions
{
    public class SymbolAlphabetDateTimeEncoder : SymbolAlphabetEncoder
    {
        private readonly DateTime m_refDateTime = DateTime.MinValue;

        public SymbolAlphabetDateTimeEncoder(char[] i_symbolAlphabet, DateTime? i_reference = null)
            : base(i_symbolAlphabet)
        {
            m_refDateTime = i_reference ?? new DateTime(2019, 11, 17);
        }

        public SymbolAlphabetDateTimeEncoder(string i_symbolAlphabet, DateTime? i_reference = null)
            : this(i_symbolAlphabet.ToCharArray(), i_reference)
        { }

        public string Encode(DateTime i_dateTime, int i_minimumLength = 0)
        {
            // The cast drops fractional seconds, so a decoded time can come back up to a second
            // earlier than the one encoded.
            return base.Encode((long)i_dateTime.Subtract(m_refDateTime).TotalSeconds, i_minimumLength);
        }

        public DateTime Decode(string i_encodedString)
        {
            return this.m_refDateTime.AddSeconds(base.Decode(i_encodedString));
        }
    }
}
