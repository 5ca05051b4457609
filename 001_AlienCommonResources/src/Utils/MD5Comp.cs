/*
 * Computes MD5 hashes of whole buffers, streams or chosen byte ranges and compares them with
 * expected hashes. Every Compare overload returns true when the hashes differ and false when they
 * match. String forms expect 32 uppercase hex characters with no separators.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AlienCommonResources.Utils
{
	public class MD5Comp
	{
		MD5 md5Hasher = MD5.Create();

        public void Calculate(byte[]Buffer, ref byte[] ReturnHash)
        {
            ReturnHash = md5Hasher.ComputeHash(Buffer);      
        }

        public void Calculate(MemoryStream M, ref byte[] ReturnHash)
        {
            ReturnHash = md5Hasher.ComputeHash(M);
        }

        /// <summary>
        /// Concatenates the listed ranges in order and hashes only those j bytes. Areas (0,4) and
        /// (10,2) hash bytes 0–3 and then 10–11 as six bytes. tmp is as long as Buffer, so areas
        /// totalling more than that make Array.Copy throw.
        /// </summary>
        public void Calculate(byte[] Buffer ,MD5Area[] Address, ref byte[] ReturnHash)
        {
            int i, j;
            byte[] tmp = new byte[Buffer.GetLength(0)];
            j = 0;
            for (i = 0; i < Address.Length; i++)
            {
                Array.Copy(Buffer, Address[i].Start, tmp, j, Address[i].Size);
                j += Address[i].Size;
            }
            ReturnHash = md5Hasher.ComputeHash(tmp, 0, j);
        }

        public void Calculate(MemoryStream M, MD5Area[] Address, ref byte[] ReturnHash)
        {
            Calculate(M.ToArray(), Address, ref ReturnHash);       
        }

        public bool Compare(byte[] Buffer, string testMD5)
        {
            byte[] testHash = new byte[16];
            Calculate(Buffer, ref testHash);
            // BitConverter gives "0A-1B-…" in uppercase. Dropping the dashes leaves 32 characters,
            // and Equals is ordinal, so a lowercase expected hash counts as different.
            return !BitConverter.ToString(testHash).Replace("-", "").Equals(testMD5);            
        }

        public bool Compare(byte[] Buffer, MD5Area[] Address, string testMD5)
        {
            byte[] testHash = new byte[16];
            Calculate(Buffer, Address, ref testHash);
            return !BitConverter.ToString(testHash).Replace("-", "").Equals(testMD5);
        }

        public bool Compare(byte[] Buffer, byte[] testHash)
        {
            byte[] Hash = new byte[16];
            Calculate(Buffer, ref Hash);
            return !Hash.SequenceEqual(testHash);
        }

        public bool Compare(byte[] Buffer, MD5Area[] Address, byte[] testHash)
        {
            byte[] Hash = new byte[16];
            Calculate(Buffer, Address, ref Hash);
            return !Hash.SequenceEqual(testHash);
        }
    }
}
