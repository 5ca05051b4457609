using System;

namespace AlienCommonResources.Devices
{
    public class CRC32
    {
        #region Private data

        private UInt32 _checksum;
        private UInt32[] _arrTable;

        #endregion

        #region Private constants

        private const Int32 TABLE_SIZE = 0x100;

        #endregion

        #region Constructors

        public CRC32()
        {
            LoadTable();
            _checksum = 0;
        }

        #endregion

        #region Private methods

        private UInt32 Reflect(UInt32 value, Byte size)
        {
            UInt32 reflect_value = 0;

            for (Byte i = 1; i <= size; i++)
            {
                if ((value & 0x01) != 0)
                {
                    reflect_value |= (UInt32)(1 << (size - i));
                }

                value >>= 1;
            }

            return reflect_value;
        }

        /// <summary>
        /// Создает таблицу значений
        /// nPolynomial задает полином, обычно это 0x04C11DB7
        /// </summary>
        private void LoadTable()
        {
            UInt32 nPolynomial = 0x04C11DB7;
            _arrTable = new UInt32[TABLE_SIZE];

            for (UInt32 i = 0; i < TABLE_SIZE; i++)
            {
                // Each entry is built MSB-first from the reflected index, then reflected back,
                // giving the LSB-first table that AddZone uses.
                _arrTable[i] = Reflect(i, 8) << 24;

                for (UInt32 j = 0; j < 8; j++)
                {
                    _arrTable[i] = (_arrTable[i] << 1) ^ ((_arrTable[i] & 0x80000000) != 0 ? nPolynomial : 0);
                }

                _arrTable[i] = Reflect(_arrTable[i], 32);
            }
        }

        #endregion

        #region Public methods

        public void AddZone(Byte[] arr, UInt32 start, UInt32 size)
        {
            UInt32 i = 0;
            // Inverting here undoes the final inversion of the previous call, so adding zones one
            // after another gives the same checksum as one call over all the bytes together. On a
            // new instance the register starts at 0xFFFFFFFF.
            _checksum = ~_checksum;

            for (i = 0; i < size; i++)
            {
                // The table is in reflected form, so the low byte of the register is combined with
                // the next byte and the register shifts right.
                _checksum = (_checksum >> 8) ^ _arrTable[(_checksum & 0xFF) ^ arr[i]];
            }

            _checksum = ~_checksum;
        }

        public UInt32 GetChecksum()
        {
            return _checksum;
        }

        #endregion
    }
}
